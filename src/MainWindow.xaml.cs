using System.Windows;
using Forms = System.Windows.Forms;

namespace KarmaLauncher;

public partial class MainWindow : Window
{
    readonly string root = AppContext.BaseDirectory;
    readonly Forms.NotifyIcon tray = new() { Icon = System.Drawing.SystemIcons.Application, Text = "Karma Launcher", Visible = true };

    public MainWindow()
    {
        InitializeComponent();
        // The scene starts its timer on the first IsVisibleChanged, so it exists before the window shows.
        Resources["AmbientScene"] = new AmbientScene(this, root, () => false);
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) Hide(); };
        tray.Click += (_, _) => { Show(); WindowState = WindowState.Normal; Activate(); };
        Closed += (_, _) => tray.Dispose();
    }
}
