/*
 * Ready-made drafts the designer offers as templates: a round height limit sign with the height in
 * its centre, and a yellow town exit sign with the town name struck through by a red stripe above
 * the next town.
 */
namespace Meltavo.VzPlan.Core.Designer;

public static class SchildVorlagen
{
    /// <summary>Runde Höhenbegrenzung mit rotem Rand; die Höhe wird mittig gesetzt.</summary>
    public static SchildEntwurf Hoehenbegrenzung(ITextMesser messer)
    {
        var entwurf = new SchildEntwurf
        {
            Name = "Höhenbegrenzung", Form = EntwurfForm.Rund, Rand = EntwurfRand.Rot, Zusatz = false,
            MindestBreite = 600, MindestHoehe = 600,
        };
        var text = new EntwurfElement { Art = ElementArt.Text, Text = "3,8 m", Schrifthoehe = 140, Fett = true };
        var groesse = EntwurfGeometrie.Groesse(text, messer);
        text.X = Math.Round(300 - groesse.Breite / 2, 1);
        text.Y = Math.Round(300 - groesse.Hoehe / 2, 1);
        entwurf.Elemente.Add(text);
        return entwurf;
    }

    /// <summary>Gelbe Ortstafel (Ortsausgang): Ortsname mit rotem Schrägstrich, darunter der nächste Ort.</summary>
    public static SchildEntwurf Ortsausgang() => new()
    {
        Name = "Ortsausgang", Form = EntwurfForm.Rechteck, Hintergrund = EntwurfFarbe.Gelb,
        Rand = EntwurfRand.Schwarz, Zusatz = false, MindestBreite = 700, MindestHoehe = 400,
        Elemente =
        {
            new EntwurfElement { Art = ElementArt.Streifen, Lage = ElementLage.ObereHaelfte, Strichbreite = 40 },
            new EntwurfElement { Art = ElementArt.Text, Text = "Ortsname", Schrifthoehe = 90, Fett = true, X = 60, Y = 50, Breite = 580 },
            new EntwurfElement { Art = ElementArt.Balken, Lage = ElementLage.Mittellinie, Hoehe = 8 },
            new EntwurfElement { Art = ElementArt.Text, Text = "Nächster Ort 5 km", Schrifthoehe = 60, X = 60, Y = 260, Breite = 580 },
        },
    };
}
