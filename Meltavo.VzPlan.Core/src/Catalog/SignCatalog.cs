/*
 * Holds the sign catalog loaded from the JSON index. The constructor recategorizes and sorts the
 * signs, builds the code lookup and groups the variants. Find, Search and Save then all work on
 * that fixed list, and Save writes it back with the recomputed categories.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltavo.VzPlan.Core.Catalog;

/// <summary>
/// Code variants of the same sign, grouped together for display.
/// </summary>
public sealed record SignGroup(string Key, SignCategory Category, IReadOnlyList<SignDefinition> Variants)
{
    /// <summary>The first variant, used for displaying and for dropping onto the canvas.</summary>
    public SignDefinition Representative => Variants[0];

    public bool HasVariants => Variants.Count > 1;
}

/// <summary>
/// The signs a plan can contain, read at runtime from the index file
/// (<see cref="FileName"/>) in the catalog directory, where the signs' SVG
/// files live, too. Without an index file the catalog is empty.
/// </summary>
public sealed class SignCatalog
{
    public const string FileName = "catalog.json";

    /// <summary>
    /// Enums are read and written as their names, and the index is written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly Dictionary<string, SignDefinition> _byCode;

    public SignCatalog(string directory, IEnumerable<SignDefinition> signs)
    {
        Directory = directory;
        // Sorted by CompareCodes, so Signs, the groups and each group's variants all follow
        // catalog code order.
        Signs = signs.Select(s => s with { Category = SignCategories.Categorize(s.Code) }) // normalizes indexes written with a category predating a rule change
                     .OrderBy(s => s.Code, Comparer<string>.Create(SignCategories.CompareCodes)).ToList();
        // Two signs with the same code make ToDictionary throw, so codes in the index must be
        // unique.
        _byCode = Signs.ToDictionary(s => s.Code);
        // Signs in a range group are grouped by that range alone, the others by VariantGroup
        // together with the title's similarity key, so same-group variants with dissimilar titles
        // stay apart. GroupBy keeps first-appearance order, so each group's Representative and
        // Category come from its lowest-sorting code.
        Groups = Signs.GroupBy(s => SignCategories.RangeGroupOf(s.Code) is { } range ? (range, "") : (s.VariantGroup, SignCategories.SimilarityKey(s.Title)))
                      .Select(g => new SignGroup(g.Key.Item1, g.First().Category, g.ToList())).ToList();
    }

    public string Directory { get; }

    public IReadOnlyList<SignDefinition> Signs { get; }

    /// <summary>Signs with their code variants merged.</summary>
    public IReadOnlyList<SignGroup> Groups { get; }

    /// <summary>
    /// Null for an unknown code; lookup is exact and case-sensitive.
    /// </summary>
    public SignDefinition? Find(string code) => _byCode.GetValueOrDefault(code);

    /// <summary>The sign's SVG, file name <see cref="SignDefinition.SvgFile"/> in the catalog directory.</summary>
    public string SvgPath(SignDefinition sign) => Path.Combine(Directory, sign.SvgFile);

    /// <summary>Signs whose code starts with <paramref name="text"/> or whose title contains it (empty text: all signs).</summary>
    public IEnumerable<SignDefinition> Search(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return Signs;
        // Codes match by prefix ignoring case, so "205" finds every code beginning with 205;
        // titles match anywhere, ignoring case under the current culture.
        return Signs.Where(s => s.Code.StartsWith(text, StringComparison.OrdinalIgnoreCase) || s.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase));
    }

    public static SignCatalog Load(string directory)
    {
        string path = Path.Combine(directory, FileName);
        // A missing index file or a JSON null gives an empty catalog rather than an error.
        var signs = File.Exists(path) ? JsonSerializer.Deserialize<List<SignDefinition>>(File.ReadAllText(path), JsonOptions) ?? [] : new List<SignDefinition>();
        return new(directory, signs);
    }

    /// <summary>Writes the index file into the catalog directory.</summary>
    public void Save() => File.WriteAllText(Path.Combine(Directory, FileName), JsonSerializer.Serialize(Signs, JsonOptions));
}
