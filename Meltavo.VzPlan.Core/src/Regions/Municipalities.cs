/*
 * Looks up municipalities by their eight-digit official key and gives their administrative border.
 * The data ships inside the assembly as municipalities.json: one entry per municipality with its
 * key, name and border polygons as [lon, lat] rings.
 */
using System.Text.Json;
using Meltavo.VzPlan.Core.Geometry;

namespace Meltavo.VzPlan.Core.Regions;

/// <summary>Eine Gemeinde mit amtlichem Gemeindeschlüssel.</summary>
public sealed record Municipality(string Key, string Name);

public static class Municipalities
{
    private sealed record Entry(string Key, string Name, List<List<double[][]>> Polygons);

    private static readonly Lazy<IReadOnlyList<Entry>> Entries = new(() =>
    {
        using var stream = typeof(Municipalities).Assembly
            .GetManifestResourceStream("Meltavo.VzPlan.Core.Regions.municipalities.json")!;
        return JsonSerializer.Deserialize<List<Entry>>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    });

    /// <summary>The municipality with this key, or null.</summary>
    public static Municipality? Find(string key) =>
        Entries.Value.Where(e => e.Key == key).Select(e => new Municipality(e.Key, e.Name)).FirstOrDefault();

    /// <summary>The border of the municipality with this key, or null when none is known.</summary>
    public static MunicipalityBoundary? Boundary(string key) =>
        Entries.Value.Where(e => e.Key == key && e.Polygons.Count > 0)
            .Select(e => new MunicipalityBoundary(e.Key, e.Polygons.Select(p => (IReadOnlyList<double[][]>)p).ToList()))
            .FirstOrDefault();
}
