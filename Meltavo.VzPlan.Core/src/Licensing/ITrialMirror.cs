/*
 * Storage for a mirrored copy of trial-period data kept as a string; Read may return null.
 */
namespace Meltavo.VzPlan.Core.Licensing;

/// <summary>Liest und schreibt die gespiegelte Angabe zum Testzeitraum.</summary>
public interface ITrialMirror
{
    string? Read();
    void Write(string content);
}
