/*
 * Immutable records carry designer data: palette entries with kind, source, group and image URI,
 * layer-list entries pairing an element with its text, and saved signs with number and display
 * text.
 */
using System;
using Meltavo.VzPlan.Core.Designer;

namespace Meltavo.VzPlan.App.Designer;

/// <summary>Ein Eintrag in der Designer-Palette (eingebaut oder eines Anwenders).</summary>
public sealed record PaletteEintrag(
    ElementArt Art,
    string Quelle,
    string Name,
    string Gruppe,
    Uri Uri)
{
    /// <summary>
    /// Symbols get their source prepended, so Quelle "A" and Name "B" give "A: B", while every
    /// other kind shows the name alone.
    /// </summary>
    public string Tooltip => Art == ElementArt.Symbol ? $"{Quelle}: {Name}" : Name;
}

/// <summary>Ein Eintrag in der Ebenenliste („Layer“-Baum).</summary>
public sealed record EbeneEintrag(EntwurfElement Element, string Text);

/// <summary>Ein gespeichertes Schild mit Nummer und Anzeigetext.</summary>
public sealed record GespeichertesSchild(string Nr, string Anzeige);
