using Meltavo.VzPlan.Core.Licensing;
using Meltavo.VzPlan.Core.Maps;

namespace Meltavo.VzPlan.App.Dialogs;

/// <summary>What <see cref="MapPackagesDialog"/> needs from the window that opens it.</summary>
public interface IMapPackageHost
{
    LicenseState LicenseState { get; }
    string MapsDirectory { get; }
    IReadOnlyList<MapInstallResult> InstallMapPackages(IReadOnlyList<string> files);
    void RemoveMapPackage(string regionKey);
}
