/*
 * Declares the window's three map-pick modes and a record pairing sign posts with their distance
 * notes.
 */
using System.Windows;
using Meltavo.VzPlan.App.Dialogs;
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.App;

public partial class MainWindow : Window, IMapPackageHost
{
    private enum PickPurpose
    {
        MeasureFirst,
        MeasureSecond,
        OffsetReference,
    }
}

/// <summary>
/// Eine Gruppe von Schilder-Pfosten samt ihren Abständen.
/// </summary>
internal sealed record PostGroup(
    IReadOnlyList<SignPost> Posts,
    IReadOnlyList<DistanceAnnotation> Distances)
{
    /// <summary>
    /// A lone post becomes a one-post group whose distance list is empty.
    /// </summary>
    public static PostGroup Of(SignPost post) => new([post], []);
}
