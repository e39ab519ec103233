/*
 * Start of the program: Velopack handles its install hooks first; then the splash shows while
 * settings, plan database, sign library and licence state are loaded. A state that is not usable
 * opens the licence dialog, and the program quits unless that dialog leaves a usable state. The
 * update check starts once the main window shows, and a downloaded update is applied on exit.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using Meltavo.VzPlan.App.Dialogs;
using Meltavo.VzPlan.App.Services;
using Meltavo.VzPlan.Core;
using Meltavo.VzPlan.Core.Catalog;
using Meltavo.VzPlan.Core.Designer;
using Meltavo.VzPlan.Core.Licensing;
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Settings;
using Velopack;
using LicenseManager = Meltavo.VzPlan.Core.Licensing.LicenseManager;

namespace Meltavo.VzPlan.App;

public partial class App : Application
{
    /// <summary>Public key for licence files, filled by the release build; empty here, so only the trial applies.</summary>
    private static readonly string PublicKeyPem =
        typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "LicensePublicKey")?.Value ?? "";

    private readonly UpdateService _updates = new();

    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var splash = new SplashWindow();
        splash.Show();
        var paths = AppPaths.Default;
        Directory.CreateDirectory(paths.DataDirectory);
        var settingsStore = new SettingsStore(paths.SettingsFile);
        var settings = settingsStore.Load();
        var repository = new PlanRepository(settings.DatabasePath is { Length: > 0 } db ? db : paths.PlanDatabase);
        var signs = new SignLibrary(SignCatalog.Load(Path.Combine(AppContext.BaseDirectory, "catalog")),
            new CustomSignRepository(Path.Combine(paths.CustomSignsDirectory, "eigene-zeichen.db")),
            new DesignedSignRepository(paths.DesignDatabase));
        var trialFile = Path.Combine(paths.DataDirectory, "probezeit.json");
        var trial = OperatingSystem.IsWindows()
            ? new TrialTracker(trialFile, mirror: new RegistryTrialMirror())
            : new TrialTracker(trialFile);
        var licenses = new LicenseManager(paths.LicenseFile, PublicKeyPem, trial);
        var state = licenses.Evaluate();
        if (!state.IsUsable)
        {
            splash.Close();
            LicenseDialog.Open(null, licenses, startupBlocked: true);
            state = licenses.Peek();
            if (!state.IsUsable)
            {
                Shutdown();
                return;
            }
        }
        var window = new MainWindow(settings, settingsStore, repository, signs, licenses, state);
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.ContentRendered += async (_, _) =>
        {
            splash.Close();
            await _updates.CheckAndDownloadAsync();
        };
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _updates.ApplyOnExit();
        base.OnExit(e);
    }
}
