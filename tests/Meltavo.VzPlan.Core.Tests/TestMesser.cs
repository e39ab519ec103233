using Meltavo.VzPlan.Core.Designer;

namespace Meltavo.VzPlan.Core.Tests;

/// <summary>Test helper: every character is 0.6 font heights wide and drawn as one box.</summary>
internal sealed class TestMesser : ITextMesser
{
    public ZeilenPfad Zeile(string text, double schrifthoehe, bool fett, bool schmal)
    {
        var breite = text.Length * schrifthoehe * 0.6;
        return new ZeilenPfad($"M0 0H{breite}V{schrifthoehe}H0Z", breite, schrifthoehe);
    }
}
