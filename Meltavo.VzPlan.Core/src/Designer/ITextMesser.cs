/*
 * Font-aware implementations turn a text line, its height and its weight flags into a ZeilenPfad.
 */
namespace Meltavo.VzPlan.Core.Designer;

/// <summary>Misst und formt eine Textzeile als Pfad aus — die Core kennt keine Fonts.</summary>
public interface ITextMesser
{
    ZeilenPfad Zeile(string text, double schrifthoehe, bool fett, bool schmal);
}
