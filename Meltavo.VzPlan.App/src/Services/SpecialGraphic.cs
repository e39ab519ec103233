namespace Meltavo.VzPlan.App.Services;

/// <summary>Sondergrafik, die kein Regelzeichen ist – als SVG oder Bilddatei, mit
/// eigenem Seitenverhältnis und Breitenfaktor.</summary>
public sealed record SpecialGraphic(string SignRef, string Code, string Title,
    string Svg, double Aspect, double WidthFactor, string? ImageFile = null,
    bool NoPole = false, bool Vehicle = false);
