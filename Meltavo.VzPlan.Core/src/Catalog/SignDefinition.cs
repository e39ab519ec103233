namespace Meltavo.VzPlan.Core.Catalog;

/// <summary>
/// A sign of a <see cref="SignCatalog"/>: one entry of the catalog index.
/// </summary>
/// <param name="Code">Sign number, sorted by <see cref="SignCategories.CompareCodes"/>.</param>
/// <param name="Title">Display title.</param>
/// <param name="Category">Sign category (see <see cref="SignCategories"/>).</param>
/// <param name="VariantGroup">Key under which code variants of the same sign are grouped.</param>
/// <param name="SvgFile">The sign's SVG file in the catalog directory.</param>
/// <param name="AspectRatio">Width / height of the sign's SVG.</param>
/// <param name="SourceUrl">Where the sign's SVG comes from.</param>
/// <param name="License">The sign's licence.</param>
/// <param name="Author">The SVG's author.</param>
public sealed record SignDefinition(string Code, string Title, SignCategory Category, string VariantGroup, string SvgFile, double AspectRatio,
    string SourceUrl, string License, string Author);
