using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>
/// A drivable way from OpenStreetMap's Overpass data – the geometry a traffic plan's cars
/// and signs must sit on.
/// </summary>
public sealed record Road(
    long WayId,
    string Highway,
    string? Name,
    string? Ref,
    bool Oneway)
{
    /// <summary>
    /// <see cref="Name"/>, else <see cref="Ref"/>, else a German description of the kind, else
    /// "Straße ohne Namen". <c>highway=service</c> is a driveway, not a road;
    /// the <c>_link</c> kinds are onramps and the like.
    /// </summary>
    public string DisplayName =>
        Name ?? Ref ?? Highway switch
        {
            "service" => "Zufahrt",
            "track" => "Wirtschaftsweg",
            "cycleway" => "Radweg",
            "pedestrian" => "Fußgängerzone",
            "living_street" => "Verkehrsberuhigter Bereich",
            "construction" => "Straße im Bau",
            _ when Highway.EndsWith("_link") => "Anschlussstelle",
            _ => "Straße ohne Namen",
        };

    /// <summary>Ways sharing a name are one street ("Füssinger Straße" runs in two pieces).</summary>
    internal string GroupKey => Name ?? Ref ?? "way:" + WayId;

    /// <summary>
    /// Walking and riding routes are excludable when picking a slip road: a vehicle pulling
    /// out there would be a copy error.
    /// </summary>
    public bool IsDriveable => Highway is not ("cycleway" or "pedestrian" or "footway" or "path" or "steps"
        or "bridleway" or "construction");

    /// <summary>Half the carriageway width in meters, ~half a street's usual cross-section.</summary>
    public double HalfWidthM => Highway switch
    {
        "motorway" or "trunk" => Oneway ? 4.0 : 6.5,
        "motorway_link" or "tertiary_link" or "trunk_link" or "primary_link" or "secondary_link" => 2.5,
        "primary" => 3.5,
        "secondary" => 3.25,
        "tertiary" => 3.0,
        "unclassified" or "residential" or "road" or "busway" => 2.75,
        "living_street" or "pedestrian" => 2.5,
        "service" => 2.0,
        "cycleway" or "track" => 1.5,
        _ => 2.5, // unknown highway=* value
    };
}

/// <summary>A road plus where we sit on it.</summary>
public sealed record RoadHit(Road Road, GeoPoint Point, double Distance, double SegmentBearing);
