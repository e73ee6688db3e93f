/*
 * Drives the launcher window. Every button press goes through Act, which disables Play and Verify,
 * runs the work, and then re-reads the manifest. That re-read sets the Play label, the status
 * text, the progress bar and the event list. The ready flag is set only by Check, and it decides
 * whether Play launches the client or syncs first. Minimizing hides the window to a tray icon, and
 * clicking that icon restores it.
 */
using System.Diagnostics;
using System.Windows;
using Forms = System.Windows.Forms;

namespace KarmaLauncher;

public partial class MainWindow : Window
{
    readonly string root = AppContext.BaseDirectory;
    readonly ClientUpdater updater;
    readonly Forms.NotifyIcon tray = new() { Icon = System.Drawing.SystemIcons.Application, Text = "Karma Launcher", Visible = true };
    /// <summary>
    /// busy is true only while Act runs. The visual probe reads both flags through lambdas, so it
    /// sees their current values rather than copies.
    /// </summary>
    bool busy, ready;

    public MainWindow()
    {
        InitializeComponent();
        updater = new ClientUpdater(root);
        // The scene starts its timer on the first IsVisibleChanged, so it exists before the window shows.
        Resources["AmbientScene"] = new AmbientScene(this, root, updater.ClientRunning);
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) Hide(); };
        tray.Click += (_, _) => { Show(); WindowState = WindowState.Normal; Activate(); };
        Closed += (_, _) => tray.Dispose();
        // ready is read at click time, so Play syncs until a Check has found the client Ready.
        // Act's Check after that sync is what turns the next click into a launch.
        Play.Click += async (_, _) => await Act(ready ? updater.PlayAsync : Sync);
        // Verify always syncs first, so the verify command runs against a client that matches the
        // current manifest.
        Verify.Click += async (_, _) => await Act(async () => { await Sync(); await updater.VerifyAsync(); });
        ContentRendered += OnContentRendered;
    }

    async void OnContentRendered(object? sender, EventArgs e)
    {
        // Unsubscribing first keeps the startup check and the probe to a single run.
        ContentRendered -= OnContentRendered;
        var firstContentMs = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
        // A no-op action makes Act run only Check, with the buttons disabled while the first state
        // loads.
        await Act(() => Task.CompletedTask);
        if (Environment.GetEnvironmentVariable("KARMA_LAUNCHER_UI_PROOF") is { Length: > 0 } prefix)
            await LauncherVisualProbe.Run(this, root, prefix, () => busy, () => ready, firstContentMs);
    }

    async Task Sync() => await updater.SyncAsync(await updater.FetchManifestAsync(), value => Progress.Value = value);

    /// <summary>
    /// Runs an action with Play and Verify disabled, then the check. A failure skips the check.
    /// </summary>
    async Task Act(Func<Task> action)
    {
        busy = true;
        Play.IsEnabled = Verify.IsEnabled = false;
        try
        {
            await action();
            // Check runs only after the action succeeds. On an exception, the previous Play label
            // and ready value stay as they were.
            await Check();
        }
        catch
        {
            Phase.Text = "NÃO FOI POSSÍVEL CONCLUIR";
        }
        finally
        {
            busy = false;
            Play.IsEnabled = Verify.IsEnabled = true;
        }
    }

    async Task Check()
    {
        var manifest = await updater.FetchManifestAsync();
        Events.ItemsSource = manifest.Events;
        // StateOf runs on the thread pool, so the UI thread stays free. The lines after the await
        // update the controls.
        var state = await Task.Run(() => updater.StateOf(manifest));
        ready = state == ClientState.Ready;
        Play.Content = state switch { ClientState.Install => "INSTALAR", ClientState.Update => "ATUALIZAR", _ => "JOGAR" };
        Phase.Text = state switch { ClientState.Install => "CLIENTE NÃO INSTALADO", ClientState.Update => "ATUALIZAÇÃO DISPONÍVEL", _ => "PRONTO PARA JOGAR" };
        Progress.Value = ready ? 100 : 0;
    }
}
