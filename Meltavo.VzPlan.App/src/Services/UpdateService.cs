/*
 * Wraps Velopack so the app can check a release feed, download a newer full release in the
 * background, and leave installation to the updater after the process exits. The feed address is
 * read from assembly metadata once. When it is missing or empty, all update checks are off.
 * ApplyOnExit only acts after CheckAndDownloadAsync has both created the manager and recorded a
 * finished download.
 */
using System.Reflection;
using Meltavo.VzPlan.Core;
using Velopack;

namespace Meltavo.VzPlan.App.Services;

/// <summary>
/// Auto-updater based on Velopack: checks the feed at the URL given in the assembly
/// metadata "VelopackUpdateUrl", downloads a newer release in the background and
/// applies it when the app exits.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// A missing or empty "VelopackUpdateUrl" value yields null. Otherwise a trailing slash is
    /// trimmed.
    /// </summary>
    public static readonly string? UpdateSourceUrl =
        typeof(UpdateService).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "VelopackUpdateUrl")?.Value is { Length: > 0 } url
                ? url.TrimEnd('/') : null;

    private UpdateManager? _manager;
    private VelopackAsset? _pending;

    /// <summary>Checks for a newer release in the background; downloads it and returns its
    /// version, or null when there is none / checks are disabled / the endpoint is unreachable
    /// (silently caught so offline use is unaffected).</summary>
    public async Task<string?> CheckAndDownloadAsync()
    {
        if (UpdateSourceUrl == null) { return null; }
        try
        {
            _manager = new UpdateManager(UpdateSourceUrl);
            // This return leaves _manager set but _pending unset, so ApplyOnExit does nothing.
            if (!_manager.IsInstalled) { return null; } // portable / dev run – no updates.
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null) { return null; }
            await _manager.DownloadUpdatesAsync(update);
            // The asset is recorded only after the download has completed.
            _pending = update.TargetFullRelease;
            AppLog.Info($"Update {_pending.Version} heruntergeladen – wird beim Beenden installiert.");
            return _pending.Version.ToString();
        }
        catch (Exception ex)
        {
            // Every exception, including network failures, is logged and turned into a null result
            // instead of being thrown.
            AppLog.Info($"Update-Prüfung nicht möglich: {ex.Message}");
            return null;
        }
    }

    /// <summary>Applies a downloaded update silently once this process has exited,
    /// without restarting the app.</summary>
    public void ApplyOnExit()
    {
        if (_manager is not null && _pending is not null)
        {
            // With restart false the app is not relaunched after the update is installed.
            _manager.WaitExitThenApplyUpdates(_pending, silent: true, restart: false);
        }
    }
}
