using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ZeroDrag.Core;
using ZeroDrag.Core.Tweaks;
using ZeroDrag.Licensing;
using ZeroDrag.Native;

namespace ZeroDrag
{
    // The GUI's start (Windows only): one window showing Optimize and Undo over the Potato preview,
    // the What's-new card, the acrylic frame, the tray icon, the first-run move and the update check.
    internal static class Gui
    {
        public static void Run()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var root = new Grid();
            root.Children.Add(new Image { Source = PotatoArt.Shrunk(Potato.PreviewShrink[(int)Potato.Read().Level]), Stretch = Stretch.Uniform });
            var engine = new TweakEngine();
            var optimize = new Button { Content = "Optimize", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(6) };
            var undo = new Button { Content = "Undo", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(6), IsEnabled = engine.UndoCount > 0 };
            root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Children = { optimize, undo } });
            var window = new Window { Title = "ZeroDrag", Width = 960, Height = 600, Content = root };
            WhatsNew.Attach(window, root, "ZeroDrag", AppConfig.Product, AppConfig.Version, AppConfig.ReleaseNotes);
            window.SourceInitialized += delegate
            {
                IntPtr h = new WindowInteropHelper(window).Handle;
                Dwm.TryEnableAcrylic(h);
                NoSystemMenu.Apply(h);
            };

            var tray = new TrayIcon();
            bool boost = true, quitting = false;
            tray.SetStatus("Game Boost on", boost);
            tray.OpenRequested += () => { window.Show(); window.WindowState = WindowState.Normal; window.Activate(); };
            tray.ToggleBoostRequested += () => { boost = !boost; tray.SetStatus(boost ? "Game Boost on" : "Game Boost paused", boost); };
            Action quit = () => { quitting = true; tray.Dispose(); app.Shutdown(); };
            tray.QuitRequested += quit;
            // Closing the window keeps the program running in the tray.
            window.Closing += (s, e) => { if (quitting) return; e.Cancel = true; window.Hide(); tray.ShowHint(); };

            // Runs one engine job off the UI thread with both buttons off, then shows what came back.
            Action<string, Func<RunResult>> run = async (title, job) =>
            {
                optimize.IsEnabled = undo.IsEnabled = false;
                try
                {
                    RunResult r = await Task.Run(job);
                    MessageBox.Show(window, "Changed " + r.Changed + ", skipped " + r.Skipped + ", failed " + r.Failed + "."
                        + (r.Errors.Count > 0 ? "\n\n" + string.Join("\n", r.Errors) : "")
                        + (r.Restart == Restart.Reboot ? "\n\nRestart the PC to finish." : r.Restart == Restart.SignOut ? "\n\nSign out and back in to finish." : "")
                        + (r.RestorePointError != null ? "\n\nNo restore point was made. " + r.RestorePointError : ""), "ZeroDrag " + title);
                }
                catch (Exception ex)
                {
                    Log.Error(title, ex);
                    MessageBox.Show(window, title + " didn't work: " + ex.Message, "ZeroDrag " + title);
                }
                finally { optimize.IsEnabled = true; undo.IsEnabled = engine.UndoCount > 0; }
            };
            // Detecting first sets each tweak's guard and state, which OneClickSet reads.
            optimize.Click += delegate { run("Optimize", () => { engine.DetectAll(); return engine.Apply(engine.OneClickSet()); }); };
            undo.Click += delegate { run("Undo", () => engine.Undo(engine.UndoableTweaks())); };

            window.Loaded += async delegate
            {
                try
                {
                    string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZeroDrag", "ZeroDrag.exe");
                    if (Updater.ShouldMove && !string.Equals(Updater.CurrentExe, target, StringComparison.OrdinalIgnoreCase))
                    {
                        bool yes = MessageBox.Show(window, "Move the program to a permanent folder?\n\n" + target, "ZeroDrag",
                            MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                        Updater.MarkMoveAttempt();
                        if (yes)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Copies this exe to the target once this process has exited, starts it and
                            // deletes this copy; the update check waits for that next start.
                            Updater.LaunchSwap(Updater.CurrentExe, target);
                            quit();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Move", ex);
                    MessageBox.Show(window, "The move didn't work: " + ex.Message, "ZeroDrag");
                }
                try
                {
                    UpdateInfo u = await Updater.CheckAsync();
                    // The What's-new card has this run; the prompt waits for the next one.
                    if (u == null || WhatsNew.ShownThisRun) return;
                    if (MessageBox.Show(window, "ZeroDrag " + u.Version + " is out.\n\n" + u.Notes + "\n\nUpdate now?", "ZeroDrag update",
                            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    if (Updater.IsInstalled && !string.IsNullOrEmpty(u.InstallerUrl))
                        Updater.LaunchInstaller(await Updater.DownloadInstallerAsync(u), Updater.CurrentExe);
                    else
                        Updater.LaunchSwap(await Updater.DownloadAsync(u), Updater.CurrentExe);
                    quit();
                }
                catch (Exception ex)
                {
                    Log.Error("Update", ex);
                    MessageBox.Show(window, "The update didn't work: " + ex.Message, "ZeroDrag update");
                }
            };

            window.Show();
            app.Run();
        }
    }
}
