namespace Meltavo.VzPlan.Core.Designer;

/// <summary>Schildform des Entwurfs; die ersten vier in der Reihenfolge der Formauswahl im Designer.</summary>
public enum EntwurfForm { Rechteck, Quadrat, Rund, AusfahrtAutobahn, PfeilRechts, PfeilLinks }

/// <summary>Hintergrundfarbe des Entwurfs.</summary>
public enum EntwurfFarbe { Weiss, Gelb, Blau, Weiß = Weiss }

/// <summary>Rand des Entwurfs: Randfarbe oder gar kein Rand; die ersten vier in der Reihenfolge der Randauswahl.</summary>
public enum EntwurfRand { Schwarz, Gelb, Keiner, Weiss, Rot, Weiß = Weiss }

/// <summary>Absatzausrichtung, analog HTML text-align.</summary>
public enum TextAusrichtung { Links, Mitte, Rechts }
