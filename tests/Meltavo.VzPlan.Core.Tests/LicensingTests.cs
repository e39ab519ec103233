/*
 * Tests the licence gate. The trial tracker counts days of use against an injected clock and a
 * mirror copy, the licence manager verifies signed licence files against a public key, and
 * LicenseState decides which regions and updates a licence covers. The clock lambdas read a local
 * day variable, so a test moves time forward just by reassigning it.
 */
using Meltavo.VzPlan.Core.Licensing;

namespace Meltavo.VzPlan.Core.Tests;

/// <summary>The start's licence gate as App.xaml.cs builds it: licence file, public key, trial.</summary>
public class LicensingTests
{
    /// <summary>
    /// Licence data for a single region key, shared by the signing test and the coverage test.
    /// </summary>
    private static readonly LicenseData Data = new("L-1", "Gemeinde Allensbach", "Gemeinde", ["08335001"],
        new DateOnly(2026, 1, 1), new DateOnly(2027, 1, 1));

    /// <summary>
    /// Keeps the mirrored trial state in memory, so a test can delete the trial file and still have
    /// a copy to restore from.
    /// </summary>
    private sealed class MemoryMirror : ITrialMirror
    {
        public string? Content;
        public string? Read() => Content;
        public void Write(string content) => Content = content;
    }

    [Fact]
    public void TrialCountsEachDayOnce_ExpiredTrialBlocksTheStart()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var day = new DateOnly(2026, 12, 1);
        // No licence file exists yet, so the state comes from the trial tracker alone.
        var manager = new LicenseManager(Path.Combine(dir, "lizenz.lic"), "",
            new TrialTracker(Path.Combine(dir, "probezeit.json"), () => day));

        Assert.Equal(14, manager.Evaluate().TrialDaysRemaining);
        // A second evaluation on the same day leaves the count at 14.
        Assert.Equal(14, manager.Evaluate().TrialDaysRemaining);
        // Each later day of the trial still leaves the program usable, down to one remaining day.
        for (var i = 1; i < TrialTracker.TrialDays; i++) { day = day.AddDays(1); Assert.True(manager.Evaluate().IsUsable); }
        Assert.Equal(1, manager.Peek().TrialDaysRemaining);

        day = day.AddDays(1);
        // One day after that the trial is over: the state is not usable, shows the expired status
        // text, and Peek reports zero.
        var state = manager.Evaluate();
        Assert.False(state.IsUsable);
        Assert.Equal("Probezeitraum abgelaufen", state.StatusText);
        Assert.Equal(0, manager.Peek().TrialDaysRemaining);
    }

    [Fact]
    public void DeletedTrialFileIsRestoredFromMirror_CorruptFileCountsAsUsedUp()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "probezeit.json");
        var mirror = new MemoryMirror();
        var day = new DateOnly(2026, 12, 1);
        // The first day of use is recorded both in the file and in the mirror.
        new TrialTracker(file, () => day, mirror).RegisterUsageAndGetRemainingDays();
        File.Delete(file);
        day = day.AddDays(1);

        // With the file gone, the tracker falls back to the mirror, so the recorded first day
        // still counts and one day later 13 remain.
        Assert.Equal(13, new TrialTracker(file, () => day, mirror).RegisterUsageAndGetRemainingDays());

        File.WriteAllText(file, "{kaputt");
        // An unparsable file with no mirror counts as a used-up trial rather than a fresh one.
        Assert.True(new TrialTracker(file, () => day.AddDays(1)).IsExpired);
    }

    [Fact]
    public void LicenceOfTheOwnKeyActivates_OtherKeyChangedPayloadOrEmptyKeyAreRefused()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (privatePem, publicPem) = LicenseFile.CreateKeyPair();
        var (otherPrivate, _) = LicenseFile.CreateKeyPair();
        string Write(string name, string json) { var f = Path.Combine(dir, name); File.WriteAllText(f, json); return f; }
        // Three licence files: one signed with the matching key, one signed with a different key,
        // and one whose payload was swapped for another signed payload while keeping the original
        // signature.
        var good = Write("gut.vzlic", LicenseFile.Sign(Data, privatePem).ToJson());
        var foreign = Write("fremd.vzlic", LicenseFile.Sign(Data, otherPrivate).ToJson());
        var tampered = Write("geaendert.vzlic", (LicenseFile.Sign(Data, privatePem) with
        {
            Payload = LicenseFile.Sign(Data with { Licensee = "Jemand" }, privatePem).Payload,
        }).ToJson());
        var tracker = new TrialTracker(Path.Combine(dir, "probezeit.json"), () => new DateOnly(2026, 12, 1));
        var manager = new LicenseManager(Path.Combine(dir, "lizenz.lic"), publicPem, tracker);

        // Activate returns null for rejected files and leaves the manager unlicensed.
        Assert.Null(manager.Activate(foreign));
        Assert.Null(manager.Activate(tampered));
        Assert.False(manager.Peek().IsLicensed);
        // The matching file returns its data, and the next evaluation reports the program as
        // licensed.
        Assert.Equal("Gemeinde Allensbach", manager.Activate(good)?.Licensee);
        Assert.True(manager.Evaluate().IsLicensed);
        // The App as built here has no public key: the same file verifies nowhere.
        Assert.False(new LicenseManager(Path.Combine(dir, "lizenz.lic"), "", tracker).Evaluate().IsLicensed);
    }

    [Fact]
    public void LicenceCoversItsRegionsAndTheirParents_TrialCoversAll()
    {
        var licensed = new LicenseState(Data, 0);

        // The licensed key 08335001 also covers its prefix 08335, but not a sibling prefix.
        Assert.True(licensed.CoversRegion("08335"));
        Assert.True(licensed.CoversRegion("08335001"));
        Assert.False(licensed.CoversRegion("08336"));
        // A trial state without licence data covers any region.
        Assert.True(new LicenseState(null, 5).CoversRegion("09"));
        // Updates are refused after the licence's second date.
        Assert.False(licensed.UpdatesAllowed(new DateOnly(2027, 1, 2)));
    }
}
