/*
 * The description a map package carries in its manifest.json: which region it covers, the date of
 * the OpenStreetMap data it was made from, its version and the box its tiles and roads cover.
 */
namespace Meltavo.VzPlan.Core.Maps;

/// <summary>Manifest eines Kartenpakets (.vzmap).</summary>
public sealed record MapManifest(
    string RegionKey,
    string RegionName,
    DateTime OsmDataDate,
    string Version,
    GeoBounds Bounds);
