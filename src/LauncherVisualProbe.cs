/*
 * Drives the launcher's real WPF window through one scripted scenario named by an environment
 * variable. It presses buttons by raising routed Click events and waits on the supplied busy
 * callback, collecting boolean checks, per-button timings, PNG captures with pixel hashes, and
 * CPU, memory and frame-gap samples. The nested local functions all write into the same local
 * dictionaries and lists. The finally block kills any child process still running, serializes
 * everything to prefix.json, sets exit code 1 if any check is false, and closes the window. Run
 * must execute on the window's UI thread after the window is shown.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KarmaLauncher;

internal static class LauncherVisualProbe
{
    /// <summary>
    /// Sorts a copy of the samples and reports the count, the median and a nearest-rank 95th
    /// percentile, using 0 for both when there are no samples. For 4 samples [1,2,3,4] the median
    /// is (2+3)/2 = 2.5. For 20 samples the p95 index is ceil(20*0.95)-1 = 18, and for 5 samples
    /// ceil(4.75)-1 = 4 gives the maximum.
    /// </summary>
    private static object Summary(IEnumerable<double> source)
    {
        var ordered = source.OrderBy(static value => value).ToArray();
        return new
        {
            samples = ordered.Length,
            medianMilliseconds = ordered.Length == 0 ? 0 : ordered.Length % 2 == 0 ? (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2.0 : ordered[ordered.Length / 2],
            p95Milliseconds = ordered.Length == 0 ? 0 : ordered[Math.Max(0, (int)Math.Ceiling(ordered.Length * 0.95) - 1)]
        };
    }

    /// <summary>
    /// busy must stay true while a clicked action is still running, ready reports whether the
    /// launcher considers the client playable, and firstContentMs is only copied into the report.
    /// </summary>
    public static async Task Run(Window window, string root, string prefix, Func<bool> busy, Func<bool> ready, double firstContentMs)
    {
        var checks = new Dictionary<string, bool>(); var actions = new Dictionary<string, List<double>>();
        var captureCosts = new List<double>(); var metrics = new Dictionary<string, object>();
        var scene = (AmbientScene)window.Resources["AmbientScene"];
        var play = (Button)window.FindName("Play"); var progress = (ProgressBar)window.FindName("Progress");
        // An unset variable falls back to the install scenario, and unknown values are rejected
        // inside the try.
        var scenario = Environment.GetEnvironmentVariable("KARMA_LAUNCHER_UI_SCENARIO") ?? "install";
        Process? ownedClient = null;
        try
        {
            // The comparison is a case-insensitive string prefix test on full paths, so root must
            // lie under the user's temp folder.
            if (!Path.GetFullPath(root).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("UI proof requires its disposable temporary package");
            if (!new[] { "install", "update", "error", "reopen" }.Contains(scenario)) throw new InvalidDataException("Proof scenario refused");
            checks["realWindowVisible"] = window.IsVisible && new WindowInteropHelper(window).Handle != 0;
            // Expected caption prefix: install expects INSTALAR, reopen expects JOGAR, and update
            // and error expect ATUALIZAR.
            checks["initialAction"] = play.Content.ToString()!.StartsWith(scenario == "install" ? "INSTALAR" : scenario == "reopen" ? "JOGAR" : "ATUALIZAR");
            CaptureWindowHash("-initial");

            // RaiseEvent runs the Click handlers synchronously, so the measured time covers the
            // handler's synchronous part plus polling of busy every 10 ms for up to 30 s. Samples
            // are keyed by button name, so repeated clicks such as the five Verify presses
            // accumulate in one list.
            async Task ClickAndAwaitBusy(string name)
            {
                var button = (Button)window.FindName(name);
                if (!button.IsEnabled) throw new InvalidOperationException("Proof button disabled: " + name);
                var sw = Stopwatch.StartNew();
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (busy() && DateTime.UtcNow < deadline) await Task.Delay(10);
                if (busy()) throw new TimeoutException("Proof action deadline: " + name);
                if (!actions.TryGetValue(name, out var samples)) actions[name] = samples = [];
                samples.Add(sw.Elapsed.TotalMilliseconds);
            }

            string CaptureWindowHash(string suffix)
            {
                var sw = Stopwatch.StartNew();
                window.UpdateLayout();
                // Renders at 96 DPI using the window's layout size truncated to whole pixels.
                // Pbgra32 uses 4 bytes per pixel, which gives the stride and buffer size below;
                // for example, 800x600 needs 1,920,000 bytes.
                var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(window);
                var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
                bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(prefix + suffix + ".png")) encoder.Save(stream);
                // The hash covers the raw pixel buffer rather than the PNG bytes, so two captures
                // compare equal only when their rendered pixels match. The recorded cost includes
                // the PNG write.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pixels));
                captureCosts.Add(sw.Elapsed.TotalMilliseconds);
                return hash;
            }

            // After a 500 ms settle, takes five 500 ms windows of process CPU percent. For
            // example, 60 ms of CPU in 500 ms gives 12%, and values can exceed 100 on several
            // cores. Frame gaps are gathered afterwards in a separate one-second window.
            async Task SamplePerformance(string label)
            {
                TimeSpan? previous = null; var frameGaps = new List<double>();
                void Rendering(object? _, EventArgs value)
                {
                    var now = ((RenderingEventArgs)value).RenderingTime;
                    // The first callback only seeds previous, and equal timestamps from repeated
                    // callbacks for the same frame are skipped, so no zero gaps are recorded.
                    if (previous is { } last && now > last) frameGaps.Add((now - last).TotalMilliseconds);
                    previous = now;
                }
                var cpu = new List<double>(); var process = Process.GetCurrentProcess(); long peakPrivate = 0, peakWorking = 0;
                await Task.Delay(500);
                try
                {
                    for (var i = 0; i < 5; i++)
                    {
                        var wall = Stopwatch.StartNew(); var before = process.TotalProcessorTime;
                        // Refresh discards cached process data so the memory peaks read current
                        // values.
                        await Task.Delay(500); process.Refresh();
                        cpu.Add((process.TotalProcessorTime - before).TotalMilliseconds / wall.Elapsed.TotalMilliseconds * 100.0);
                        peakPrivate = Math.Max(peakPrivate, process.PrivateMemorySize64);
                        peakWorking = Math.Max(peakWorking, process.WorkingSet64);
                    }
                    CompositionTarget.Rendering += Rendering;
                    await Task.Delay(1000);
                }
                finally
                {
                    // CompositionTarget.Rendering is a static event, so the handler is removed
                    // even when sampling throws.
                    CompositionTarget.Rendering -= Rendering;
                    process.Dispose();
                }
                // Scene state is read once, after sampling ends, and stored under the given label.
                metrics[label] = new { cpu = Summary(cpu), frameGaps = Summary(frameGaps), peakPrivateBytes = peakPrivate, peakWorkingSetBytes = peakWorking, motionRunning = scene.Running, stopReason = scene.StopReason, renderTier = scene.RenderTier, targetFps = scene.TargetFps, measurementScope = "passive process CPU; callback gaps collected in a separate subsequent one-second window" };
            }

            if (scenario == "error")
            {
                // Snapshots the fixture file before Play so the check can show that a failed
                // action left the installed bytes unchanged.
                var original = File.ReadAllBytes(Path.Combine(root, "Client", "bin", "fixture-version.txt"));
                await ClickAndAwaitBusy("Play");
                checks["integrityFailureShown"] = ((TextBlock)window.FindName("Phase")).Text == "NÃO FOI POSSÍVEL CONCLUIR";
                checks["failedDownloadPreservedOriginal"] = original.SequenceEqual(File.ReadAllBytes(Path.Combine(root,"Client","bin","fixture-version.txt")));
                checks["failedDownloadReenabledControls"] = play.IsEnabled && ((Button)window.FindName("Verify")).IsEnabled;
                // Returning here skips the -final capture; the finally block still writes the
                // report.
                CaptureWindowHash("-error"); return;
            }

            // In the reopen scenario the client is already playable, so the first Play click is
            // skipped.
            if (scenario != "reopen") await ClickAndAwaitBusy("Play");
            checks["actualInstallOrUpdateReachedPlay"] = ready() && play.Content.ToString()!.StartsWith("JOGAR") && progress.Value == 100;
            // Verify is pressed five times only in install, giving five timing samples, and its
            // dispatch is proven by the marker file it leaves.
            if (scenario == "install") { for (var i = 0; i < 5; i++) await ClickAndAwaitBusy("Verify"); checks["verifyDispatch"] = File.Exists(Path.Combine(root, "Runtime", "probe-native-validated.txt")); }
            await ClickAndAwaitBusy("Play"); checks["playDispatchWithoutGame"] = File.Exists(Path.Combine(root, "Runtime", "probe-native-started.txt"));

            var events = (ScrollViewer)window.FindName("EventsScroll");
            // Layout runs before scrolling so the extent is measured, and again after so the
            // offset is applied; the check needs both scrollable content and a nonzero offset.
            window.UpdateLayout(); events.ScrollToEnd(); window.UpdateLayout();
            await Task.Delay(50); checks["calendarActuallyScrolls"] = events.ScrollableHeight > 0 && events.VerticalOffset > 0;
            // Scrolling back to the top keeps later captures consistent.
            events.ScrollToHome();
            if (scenario == "install")
            {
                var first = CaptureWindowHash("-motion-0");
                var initialGlow = scene.Glow; var initialParticle = scene.ParticleY;
                await SamplePerformance("visibleAnimated");
                var second = CaptureWindowHash("-motion-1");
                // Passes automatically when Windows motion is off. Otherwise both the pixels and
                // either the glow (by more than .01) or the particle Y (by more than 1) must have
                // changed.
                checks["actualTemporalPixels"] = !scene.WindowsMotionEnabled || (first != second && (Math.Abs(scene.Glow - initialGlow) > .01 || Math.Abs(scene.ParticleY - initialParticle) > 1));
                checks["windowsMotionPreferenceRespected"] = scene.WindowsMotionEnabled ? scene.Running : !scene.Running;

                await ClickAndAwaitBusy("Settings"); CaptureWindowHash("-settings");
                var checkbox = (CheckBox)window.FindName("BackgroundMotion");
                checkbox.IsChecked = false;
                // Cancel must leave MotionEnabled true even though the checkbox was cleared.
                await ClickAndAwaitBusy("CancelSettings"); checks["cancelDoesNotApply"] = scene.MotionEnabled;
                await ClickAndAwaitBusy("Settings"); checkbox.IsChecked = false; await ClickAndAwaitBusy("ApplySettings");
                // Apply must stop motion and all clocks and leave the settings file on disk.
                checks["applyPersistsAndStops"] = !scene.MotionEnabled && !scene.Running && !scene.HasActiveClocks && File.Exists(Path.Combine(root, "Runtime", "launcher-settings.json"));
                await ClickAndAwaitBusy("CancelSettings"); await SamplePerformance("visibleMotionDisabled");
                await ClickAndAwaitBusy("Settings"); checks["settingsReopenReadback"] = checkbox.IsChecked == false;
                // Motion is switched back on so the client-presence checks can watch it stop and
                // resume.
                checkbox.IsChecked = true; await ClickAndAwaitBusy("ApplySettings"); await ClickAndAwaitBusy("CancelSettings");

                // Exercise the client-running detection with a harmless child
                // process started from the configured client path.
                ownedClient = Process.Start(new ProcessStartInfo(Path.Combine(root, "Client", "bin", "client.exe"), "-t 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
                if (ownedClient == null) throw new InvalidOperationException("Owned harmless client-path process did not start");
                // The 2.5 s waits give the launcher time to detect the child process appearing
                // and, below, exiting.
                await Task.Delay(2500);
                checks["ownedClientPresenceStopsMotion"] = !scene.Running && !scene.HasActiveClocks && scene.StopReason == "client-running";
                await SamplePerformance("ownedClientPresent");
                // ownedClient is cleared so the finally block does not try to kill it again.
                ownedClient.Kill(); await ownedClient.WaitForExitAsync(); ownedClient.Dispose(); ownedClient = null;
                await Task.Delay(2500);
                checks["motionResumesAfterOwnedProcess"] = scene.WindowsMotionEnabled ? scene.Running : !scene.Running;

                window.WindowState = WindowState.Minimized;
                // Read straight after minimizing, so hiding and stopping must happen synchronously
                // with the state change.
                checks["minimizeHidesAndStopsAllClocks"] = !window.IsVisible && !scene.Running && !scene.HasActiveClocks;
                await SamplePerformance("hidden");
                window.Show(); window.WindowState = WindowState.Normal;
                // Leaves motion disabled and saved, which is the state the reopen scenario expects
                // at startup.
                await ClickAndAwaitBusy("Settings"); checkbox.IsChecked = false; await ClickAndAwaitBusy("ApplySettings"); await ClickAndAwaitBusy("CancelSettings");
            }
            else if (scenario == "reopen")
            {
                checks["savedPreferenceSurvivedProcessReopen"] = !scene.MotionEnabled && !scene.Running;
            }
            CaptureWindowHash("-final");
        }
        catch (Exception exception)
        {
            // The false entry guarantees a failed run cannot pass, even when the exception
            // happened before any other check was recorded.
            checks["probeException"] = false; metrics["failure"] = new { scenario, type = exception.GetType().Name, exception.Message };
        }
        finally
        {
            // Covers exits through an exception while the child was running; Dispose runs even if
            // Kill throws.
            if (ownedClient != null)
            {
                try { if (!ownedClient.HasExited) { ownedClient.Kill(); await ownedClient.WaitForExitAsync(); } }
                finally { ownedClient.Dispose(); }
            }
            var pass = checks.Values.All(static value => value);
            // The semantics block is fixed descriptive text written with every report.
            File.WriteAllText(prefix + ".json", JsonSerializer.Serialize(new
            {
                pass,
                scenario,
                checks,
                metrics,
                firstContentArtifactMilliseconds = firstContentMs,
                captureCount = captureCosts.Count,
                captureCost = Summary(captureCosts),
                timingsMilliseconds = actions.ToDictionary(pair => pair.Key, pair => Summary(pair.Value)),
                semantics = new { nativeGame = false, action = "actual button invokes owned PowerShell marker fixture; not native gameplay", ownedProcess = "owned Windows ping.exe at exact client path; not a game", timingClock = "WPF Rendering callback clock; not GPU Present or display FPS", forcedInterFrames = 5, rest = 500, cancellation = "unsupported; no transactional cancellation was added" }
            }, new JsonSerializerOptions { WriteIndented = true }));
            // Any false check, including probeException, gives exit code 1, and closing the window
            // ends the probe run.
            if (!pass) Environment.ExitCode = 1; window.Close();
        }
    }
}
