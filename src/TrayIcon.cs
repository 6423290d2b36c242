/*
 * Puts the app in the notification area with a dark-themed right-click menu and turns user actions
 * into the OpenRequested, ToggleBoostRequested and QuitRequested events; a left click also raises
 * OpenRequested. The owner subscribes to those events, calls SetStatus to refresh the tooltip and
 * the boost item's label, and disposes the instance to take the icon out of the tray.
 */
using System;
using System.Drawing;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace ZeroDrag
{
    internal sealed class TrayIcon : IDisposable
    {
        private readonly WinForms.NotifyIcon _icon;
        private readonly WinForms.ToolStripMenuItem _boostItem;

        public event Action OpenRequested;
        public event Action ToggleBoostRequested;
        public event Action QuitRequested;

        public TrayIcon()
        {
            var menu = new WinForms.ContextMenuStrip
            {
                Renderer = new WinForms.ToolStripProfessionalRenderer(new DarkColors()),
                ShowImageMargin = false,
                BackColor = Color.FromArgb(28, 24, 44),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f)
            };
            menu.Items.Add(new WinForms.ToolStripMenuItem("Open ZeroDrag", null, (s, e) => OpenRequested?.Invoke())
            {
                Font = new Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold)
            });
            _boostItem = new WinForms.ToolStripMenuItem("Pause Game Boost", null, (s, e) => ToggleBoostRequested?.Invoke());
            menu.Items.Add(_boostItem);
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add(new WinForms.ToolStripMenuItem("Quit ZeroDrag", null, (s, e) => QuitRequested?.Invoke()));
            // Runs after every item, including the separator, has been added, so all of them get
            // white text and the same padding.
            foreach (WinForms.ToolStripItem item in menu.Items)
            {
                item.ForeColor = Color.White;
                item.Padding = new WinForms.Padding(6, 4, 6, 4);
            }

            _icon = new WinForms.NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "ZeroDrag",
                Visible = true,
                ContextMenuStrip = menu
            };
            // Only the left button opens the window; the right button is left to ContextMenuStrip,
            // which shows the menu.
            _icon.MouseClick += (s, e) =>
            {
                if (e.Button == WinForms.MouseButtons.Left) OpenRequested?.Invoke();
            };
        }

        public void SetStatus(string text, bool boostOn)
        {
            string t = "ZeroDrag · " + text;
            // The text is cut to 63 characters; for example, a status that makes the string 70
            // characters long keeps only its first 63.
            _icon.Text = t.Length > 63 ? t.Substring(0, 63) : t;
            // The label names the action a click will take, so it reads Pause while boost is on.
            _boostItem.Text = boostOn ? "Pause Game Boost" : "Resume Game Boost";
        }

        public void ShowHint()
        {
            _icon.ShowBalloonTip(4000, "ZeroDrag is still running",
                "Game Boost keeps watching for your games from here. Right-click this icon to quit.",
                WinForms.ToolTipIcon.None);
        }

        private static Icon LoadIcon()
        {
            try
            {
                // The icon is loaded from the WPF application's resources at the small system icon
                // size. Any exception or a missing resource falls back to the generic application
                // icon.
                var info = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ZeroDrag.ico"));
                if (info != null) using (info.Stream) return new Icon(info.Stream, WinForms.SystemInformation.SmallIconSize);
            }
            catch { }
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            // The icon is hidden first so it leaves the tray before the NotifyIcon is released.
            _icon.Visible = false;
            _icon.Dispose();
        }

        /// <summary>
        /// Color table for the menu renderer. The background, hover highlight and border/separator
        /// lines use three fixed colors, and the image-margin gradient is set to the background
        /// color.
        /// </summary>
        private sealed class DarkColors : WinForms.ProfessionalColorTable
        {
            private static readonly Color Bg = Color.FromArgb(28, 24, 44);
            private static readonly Color Hover = Color.FromArgb(62, 52, 98);
            private static readonly Color Line = Color.FromArgb(70, 62, 104);
            public override Color ToolStripDropDownBackground { get { return Bg; } }
            public override Color ImageMarginGradientBegin { get { return Bg; } }
            public override Color ImageMarginGradientMiddle { get { return Bg; } }
            public override Color ImageMarginGradientEnd { get { return Bg; } }
            public override Color MenuBorder { get { return Line; } }
            public override Color MenuItemBorder { get { return Hover; } }
            public override Color MenuItemSelected { get { return Hover; } }
            public override Color MenuItemSelectedGradientBegin { get { return Hover; } }
            public override Color MenuItemSelectedGradientEnd { get { return Hover; } }
            public override Color SeparatorDark { get { return Line; } }
            public override Color SeparatorLight { get { return Bg; } }
        }
    }
}
