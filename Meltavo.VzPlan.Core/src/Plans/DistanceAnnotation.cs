/*
 * Records a distance note between two posts by their ids, with intermediate points, a label and
 * its placement. The explicit end points and the side offset stay null when unset.
 */
using System.Text.Json;

namespace Meltavo.VzPlan.Core.Plans;

public sealed class DistanceAnnotation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid FromPostId { get; set; }
    public Guid ToPostId { get; set; }
    /// <summary>
    /// Kept in drawing order between the two ends.
    /// </summary>
    public List<GeoPoint> Via { get; set; } = [];   // intermediate points
    public string Label { get; set; } = "";
    /// <summary>Optional end points of the distance.</summary>
    public GeoPoint? FromPoint { get; set; }
    public GeoPoint? ToPoint { get; set; }
    /// <summary>Whether the label runs along the road.</summary>
    public bool AlongRoad { get; set; }
    /// <summary>Manual drag offsets of the label.</summary>
    public double LabelOffsetX { get; set; }
    public double LabelOffsetY { get; set; }
    /// <summary>Sideways offset of the bar from the road in pixels; <c>null</c> = not set.</summary>
    public double? SideOffsetPx { get; set; }
}
