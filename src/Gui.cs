using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ZeroDrag.Core;
using ZeroDrag.Licensing;
using ZeroDrag.Native;

namespace ZeroDrag
{
    // The GUI's start (Windows only): one window showing the Potato preview, the What's-new card,
    // the acrylic frame, the tray icon and the update check.
    internal static class Gui
    {
        public static void Run()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var root = new Grid();
            root.Children.Add(new Image { Source = PotatoArt.Shrunk(Potato.PreviewShrink[(int)Potato.Read().Level]), Stretch = Stretch.Uniform });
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

            window.Loaded += async delegate
            {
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
