/*
 * Stores the trial state string as the value "State" under a per-user registry key, on Windows
 * only.
 */
using Microsoft.Win32;

namespace Meltavo.VzPlan.Core.Licensing;

/// <summary>Spiegel des Probezeitstands in der Registry (<c>HKCU\Software\Meltavo\VzPlan</c>) als zweite Kopie.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryTrialMirror : ITrialMirror
{
    private const string KeyPath = @"Software\Meltavo\VzPlan";

    public string? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // Null when the key is missing or the value is not a string.
        return key?.GetValue("State") as string;
    }

    public void Write(string content)
    {
        // Creates the key on the first write.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue("State", content);
    }
}
