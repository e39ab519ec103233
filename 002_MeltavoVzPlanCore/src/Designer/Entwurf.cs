namespace Meltavo.VzPlan.Core.Designer;

/// <summary>Schildform des Entwurfs.</summary>
public enum EntwurfForm { Rechteck, PfeilRechts, PfeilLinks, Rund }

/// <summary>Hintergrundfarbe des Entwurfs.</summary>
public enum EntwurfFarbe { Weiss, Gelb, Blau }

/// <summary>Rand des Entwurfs: Randfarbe oder gar kein Rand.</summary>
public enum EntwurfRand { Schwarz, Weiss, Keiner, Rot }

/// <summary>Absatzausrichtung, analog HTML text-align.</summary>
public enum TextAusrichtung { Links, Mitte, Rechts }
