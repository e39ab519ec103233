/*
 * Turns free comment text into a note-style SVG bubble. Wrap splits the text into lines of at most
 * 26 characters, and BodyHeight turns the line count into the box height. AspectRatio and ToSvg
 * both start from the same wrapped lines, so the ratio a caller reserves matches the drawn SVG.
 * All sizes are fixed constants in SVG user units.
 */
using System.Globalization;
using System.Security;
using System.Text;

namespace Meltavo.VzPlan.Core.Catalog;

/// <summary>
/// Builds the comment-bubble sign: a free line of text wrapped word-by-word
/// into as many lines as it needs, drawn in <see cref="ToSvg"/> as a rounded
/// note box. The height depends on how many lines the wrapped text takes, so
/// the aspect ratio depends on the text, too.
/// </summary>
public static class CommentBubble
{
    private const double Width = 900;
    private const double FontSize = 62;
    private const double LineHeight = 78;
    private const double Padding = 40;
    private const int MaxLineLength = 26;

    /// <summary>
    /// The text wrapped word-by-word into lines of at most
    /// <see cref="MaxLineLength"/> characters, never splitting a word (a word
    /// longer than the limit keeps its own line, as wide as it needs).
    /// Explicit newlines start a new line; trailing empty lines are dropped.
    /// Always returns at least one (possibly empty) line.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text)
    {
        var lines = new List<string>();
        // Null text counts as empty. Carriage returns are removed so Windows line breaks split on
        // the newline like plain ones, and each paragraph is wrapped on its own.
        foreach (var paragraph in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var current = new StringBuilder();
            // Empty entries are dropped, so runs of spaces collapse to one and a blank paragraph
            // adds an empty line through the Add after the loop.
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A word that would push the line past the limit starts a new one. For example, a
                // 20-character line plus a space and a 6-character word gives 27 > 26, so the 20
                // characters are flushed first. The length check keeps an empty line from being
                // flushed before an overlong first word.
                if (current.Length > 0 && current.Length + 1 + word.Length > MaxLineLength)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0) current.Append(' ');
                current.Append(word);
            }
            lines.Add(current.ToString());
        }
        while (lines.Count > 1 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>
    /// Fixed 80 units of frame and margin plus 78 per line, with at least one line: three lines
    /// give 80 + 234 = 314, so AspectRatio is 900 / 314 ≈ 2.87.
    /// </summary>
    private static double BodyHeight(int lines) => 80 + LineHeight * Math.Max(1, lines);

    /// <summary>Drawn width factor of the bubble.</summary>
    public const double WidthFactor = 3;

    /// <summary>Width / height of the wrapped text.</summary>
    public static double AspectRatio(string text) => Width / BodyHeight(Wrap(text).Count);

    /// <summary>
    /// SVG markup of the bubble: a rounded box with a pale yellow fill and the
    /// wrapped lines centred inside it.
    /// </summary>
    public static string ToSvg(string text)
    {
        var lines = Wrap(text);
        double bodyHeight = BodyHeight(lines.Count);
        // Half of the 900 width; with text-anchor middle every line is centred horizontally.
        double cx = 450;
        const double inset = 5;
        const double radius = 36;
        var svg = new StringBuilder();
        svg.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{Width}\" height=\"{bodyHeight}\" viewBox=\"0 0 {Width} {bodyHeight}\">");
        // Rounded rectangle inset 5 units from each edge, with quadratic curves of radius 36 at
        // the corners instead of a rect element.
        svg.Append(CultureInfo.InvariantCulture, $"<path d=\"M{inset + radius},{inset} H{Width - inset - radius} Q{Width - inset},{inset} {Width - inset},{inset + radius} V{bodyHeight - radius - inset} Q{Width - inset},{bodyHeight - inset} {Width - inset - radius},{bodyHeight - inset} H{inset + radius} Q{inset},{bodyHeight - inset} {inset},{bodyHeight - radius - inset} V{inset + radius} Q{inset},{inset} {inset + radius},{inset} Z\" fill=\"#fff7cc\" stroke=\"#4a4a4a\" stroke-width=\"8\" stroke-linejoin=\"round\"/>");
        // Baseline of the first line: 40 padding plus three quarters of the 78 line height, 98.5;
        // each further line sits 78 lower.
        double first = Padding + LineHeight * .75;
        for (int i = 0; i < lines.Count; i++)
        {
            // Escaping keeps characters such as < or & in the text from breaking the SVG markup.
            svg.Append(CultureInfo.InvariantCulture, $"<text x=\"{cx}\" y=\"{first + i * LineHeight:F1}\" text-anchor=\"middle\" font-family=\"'Segoe UI', Arial, sans-serif\" font-size=\"{FontSize}\" fill=\"#222222\">{SecurityElement.Escape(lines[i])}</text>");
        }
        svg.Append("</svg>");
        return svg.ToString();
    }
}
