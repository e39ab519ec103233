/*
 * Models a user-made text sign and renders it as SVG. The Id gives both the database key used by
 * CustomSignRepository and the prefixed ref, and ParseRef turns such a ref back into the Id.
 * Height and AspectRatio derive from the line count, and ToSvg draws with the same Height, so the
 * ratio and the drawing agree. These derived members are excluded from JSON, so only the stored
 * fields round-trip.
 */
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Meltavo.VzPlan.Core.Catalog;

/// <summary>
/// A text sign as created in the sign editor: lines of text with a fixed
/// font, boldness and border. <see cref="Name"/> (the analogue to a catalog
/// sign's <see cref="SignDefinition.Title"/>) is the only attribute besides
/// the text.
/// </summary>
public sealed class CustomSign
{
    /// <summary>
    /// Prefix of the refs <see cref="SignRef"/> returns, as opposed to the
    /// plain catalog sign codes.
    /// </summary>
    public const string RefPrefix = "custom:";

    /// <summary>
    /// A fresh Guid per new instance; a deserialized sign takes the stored Id from its JSON
    /// instead, so its ref and database row stay the same.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The catalog title analogue; <see cref="CustomSignRepository.Save"/> auto-fills it.</summary>
    public string Name { get; set; } = "";

    public List<string> Lines { get; set; } = [];

    /// <summary>
    /// Save overwrites this with the current time on every save.
    /// </summary>
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// The ref that stands in for a <see cref="SignDefinition.Code"/>: a
    /// catalog code cannot collide with one carrying the prefix.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SignRef => RefPrefix + Id;

    /// <summary>Inverse of <see cref="SignRef"/>; null for anything else.</summary>
    public static Guid? ParseRef(string signRef)
        => signRef.StartsWith(RefPrefix, StringComparison.Ordinal) && Guid.TryParse(signRef.AsSpan(RefPrefix.Length), out var id) ? id : null;

    // The canvas proportions: 600 wide, the height grows with the number of
    // lines and is at least 330.
    private const double Width = 600, LineHeight = 130, Padding = 50, MinHeight = 330;
    /// <summary>
    /// One or two lines keep the minimum, since 100 + 130 = 230 is below 330. Three lines give 100
    /// + 390 = 490, so AspectRatio becomes 600 / 490 ≈ 1.22.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double Height => Math.Max(MinHeight, Padding * 2 + LineHeight * Math.Max(1, Lines.Count));
    [System.Text.Json.Serialization.JsonIgnore]
    public double AspectRatio => Width / Height;

    // The font family the label renders: the renderer draws the first installed
    // one of these in turn.
    private const string FontFamilies = "'DIN 1451 Mittelschrift', 'Arial Narrow', Arial, sans-serif";
    /// <summary>
    /// MaxTextWidth stays inside the inner frame, which runs from x = 18 to x = 582.
    /// </summary>
    private const double FontSize = 105, MaxTextWidth = 510;

    /// <summary>
    /// SVG markup of the sign. Lines whose estimated width exceeds
    /// <see cref="MaxTextWidth"/> are squeezed to that width with
    /// <c>textLength</c> and <c>lengthAdjust=spacingAndGlyphs</c>; the canvas
    /// grows with the number of lines.
    /// </summary>
    public string ToSvg()
    {
        double height = Height;
        var svg = new StringBuilder();
        svg.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{Width}\" height=\"{height}\" viewBox=\"0 0 {Width} {height}\">");
        // Outer white card with a thin border, inset 3 units so the 6-unit stroke is not clipped;
        // the second rectangle draws the thick inner frame 18 units in.
        svg.Append(CultureInfo.InvariantCulture, $"""<rect x="3" y="3" width="{Width - 6}" height="{height - 6}" rx="24" fill="#ffffff" stroke="#000000" stroke-width="6"/>""");
        svg.Append(CultureInfo.InvariantCulture, $"""<rect x="18" y="18" width="{Width - 36}" height="{height - 36}" rx="14" fill="none" stroke="#000000" stroke-width="10"/>""");
        // An empty sign still renders one blank line, matching the one-line minimum in Height.
        var lines = Lines.Count > 0 ? Lines : [""];
        // Centres the block of lines vertically and adds 93.6 to reach the first baseline: a
        // single line on the 330 canvas sits at (330 − 130) / 2 + 93.6 = 193.6.
        double first = (height - LineHeight * lines.Count) / 2 + 93.6;
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            // Width is estimated at half the font size per character, 52.5 units. Nine characters
            // give 472.5 and draw as is, while ten give 525 and get squeezed to 510. Both branches
            // start and end with a space so the attributes stay separated inside the text element.
            string stretch = line.Length * FontSize * .5 <= MaxTextWidth ? " " : string.Create(CultureInfo.InvariantCulture, $" textLength=\"{MaxTextWidth}\" lengthAdjust=\"spacingAndGlyphs\" ");
            // Centred at x = 300 with text-anchor middle.
            svg.Append(CultureInfo.InvariantCulture, $"""<text x="{Width / 2}" y="{first + i * LineHeight:F1}"{stretch}text-anchor="middle" font-family="{FontFamilies}" font-weight="bold" font-size="{FontSize}" fill="#000000">{SecurityElement.Escape(line)}</text>""");
        }
        svg.Append("</svg>");
        return svg.ToString();
    }
}
