/*
 * The sign draft that the designer edits and DesignedSignRepository stores: page settings, derived
 * colours and the list of elements in paint order. ZuJson and AusJson carry a draft through the
 * design column; Kopie gives a deep copy through the same JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltavo.VzPlan.Core.Designer;

/// <summary>Ein Schildentwurf des Designers.</summary>
public sealed class SchildEntwurf
{
    /// <summary>Verkehrsgelb, für gelben Grund und gelben Rand.</summary>
    public const string GelbFarbe = "#f7b500";

    /// <summary>Kennung E-####, leer solange nicht gespeichert.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Gruppe { get; set; } = "";
    /// <summary>Zusätzliches Zeichen; folgt im Designer der Rechteckform.</summary>
    public bool Zusatz { get; set; } = true;
    public EntwurfForm Form { get; set; } = EntwurfForm.Rechteck;
    public EntwurfFarbe Hintergrund { get; set; } = EntwurfFarbe.Weiss;
    public EntwurfRand Rand { get; set; } = EntwurfRand.Schwarz;
    public double MindestBreite { get; set; } = 300;
    public double MindestHoehe { get; set; } = 150;
    /// <summary>Elemente in Zeichenreihenfolge: das letzte liegt oben.</summary>
    public List<EntwurfElement> Elemente { get; set; } = new();

    [JsonIgnore]
    public string GrundFarbe => Hintergrund switch
    {
        EntwurfFarbe.Gelb => GelbFarbe,
        EntwurfFarbe.Blau => "#005387",
        _ => "#ffffff",
    };

    /// <summary>Weiß auf blauem Grund, sonst schwarz.</summary>
    [JsonIgnore]
    public string SchriftFarbe => Hintergrund == EntwurfFarbe.Blau ? "#ffffff" : "#000000";

    public string ZuJson() => JsonSerializer.Serialize(this);

    /// <summary>Der Entwurf aus dem JSON, oder <c>null</c> wenn es keiner ist.</summary>
    public static SchildEntwurf? AusJson(string json)
    {
        try { return JsonSerializer.Deserialize<SchildEntwurf>(json); }
        catch (JsonException) { return null; }
    }

    public SchildEntwurf Kopie() => AusJson(ZuJson())!;
}

/// <summary>Ein Element des Entwurfs: Text, Sinnbild, Katalogzeichen, Pfeil, Balken oder Streifen.</summary>
public sealed class EntwurfElement
{
    public ElementArt Art { get; set; }
    public ElementLage Lage { get; set; } = ElementLage.Frei;
    public double X { get; set; }
    public double Y { get; set; }
    public double Breite { get; set; }
    public double Hoehe { get; set; }
    /// <summary>Drehung in Grad um die Mitte der Box.</summary>
    public double Drehung { get; set; }
    public bool Gespiegelt { get; set; }
    public string Text { get; set; } = "";
    public double Schrifthoehe { get; set; } = 48;
    public bool Fett { get; set; }
    public bool Schmal { get; set; }
    public TextAusrichtung Ausrichtung { get; set; } = TextAusrichtung.Mitte;
    /// <summary>Sinnbild-Kennung oder Katalognummer.</summary>
    public string? Quelle { get; set; }
    public bool Umfaerben { get; set; }
    public double Strichbreite { get; set; } = 8;
    public bool BisZumRahmen { get; set; }
}
