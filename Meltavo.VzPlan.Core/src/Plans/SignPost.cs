/*
 * Describes one sign post on the map: front and back signs, rotation, scale, optional road
 * alignment and callout placement. Clone makes a deep copy through a JSON round trip and gives
 * only the post itself a new Id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltavo.VzPlan.Core.Plans;

public sealed class SignPost
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public GeoPoint Position { get; set; }
    public double RotationDeg { get; set; }
    /// <summary>
    /// 1.0 is the unscaled size.
    /// </summary>
    public double Scale { get; set; } = 1.0;

    /// <summary>Signs on the front of the post.</summary>
    public List<PostSign> Signs { get; set; } = [];
    /// <summary>Signs on the back of the post.</summary>
    public List<PostSign> BackSigns { get; set; } = [];

    /// <summary>Fixed sideways distance (m) from the road. <c>null</c> = not set.</summary>
    public double? SideOffsetM { get; set; }
    /// <summary>The way the sign is aligned to. <c>null</c> = no alignment.</summary>
    public long? AlignedWayId { get; set; }
    public double CalloutOffsetX { get; set; }
    public double CalloutOffsetY { get; set; }
    /// <summary>
    /// Not saved. Offsets below one unit on both axes count as no callout: (0.6, -0.9) has none,
    /// while (0, 1) has one.
    /// </summary>
    [JsonIgnore] public bool HasCallout => Math.Abs(CalloutOffsetX) >= 1 || Math.Abs(CalloutOffsetY) >= 1;

    /// <summary>Placement of the callout beside the road.</summary>
    public CalloutBesideRoad? Beside { get; set; }

    /// <summary>Whether the callout is anchored to the first sign instead of the post point.</summary>
    public bool AlignOnFirstSign { get; set; }

    public SignPost Clone()
    {
        // The round trip copies only the serialized properties; HasCallout is derived and needs no
        // copy.
        var json = JsonSerializer.Serialize(this);
        var copy = JsonSerializer.Deserialize<SignPost>(json)!;
        // Only the post gets a new Id; each sign copy keeps its contents.
        copy.Id = Guid.NewGuid();
        return copy;
    }
}
