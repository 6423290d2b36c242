using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZeroDrag.Core
{
    /// <summary>
    /// The "What's new" story. After an app updates, its first window shows a
    /// short summary of what changed, taken from the notes handed in by the app.
    /// Showing it is remembered per product, so it appears once per version,
    /// and failures are swallowed so it can never block the app opening.
    /// </summary>
    public static class WhatsNew
    {
        const string RegPath = @"Software\SolbenorTools";

        // True for the launch where the card was (or is about to be) shown.
        // The update checker waits on this so its prompt doesn't stack on top.
        public static bool ShownThisRun { get; private set; }

        /// <summary>Call once the window content exists.</summary>
        public static void Attach(Window window, Grid root, string appName, string product,
                                  string version, string notes)
        {
            // Setting the variable to exactly "1" shows the card even on an unchanged version or a
            // first launch. Notes must still be non-blank.
            bool force = Environment.GetEnvironmentVariable("SOLBENOR_WHATSNEW_TEST") == "1";

            // Stays null when the registry can't be read, so the card stays hidden rather than
            // showing on every launch.
            string seen = null;
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    seen = key?.GetValue("Seen_" + product) as string;
                    // The current version is written before deciding anything, so the card shows
                    // once per version even if it is never dismissed.
                    key?.SetValue("Seen_" + product, version); // from now on
                }
            }
            catch { }

            // Show on a version change, not on the first launch the user ever does.
            bool changed = !string.IsNullOrEmpty(seen) && seen != version;
            // Blank notes hide the card even when forced, so an empty card never appears.
            if (!(changed || force) || string.IsNullOrWhiteSpace(notes))
                return;

            // Set before the timer fires, so an update prompt checked during the 1.2 s delay
            // already sees it.
            ShownThisRun = true;
            // Let the app settle first: the card fades in a beat after open.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            // One-shot: stopping first keeps the card from being added again every 1.2 s.
            timer.Tick += delegate
            {
                timer.Stop();
                Show(root, appName, version, notes);
            };
            // The timer starts only once the window has loaded, so the delay counts from first
            // paint, not from construction.
            window.Loaded += delegate { timer.Start(); };
        }

        const string CardXaml = @"
<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Width='340' HorizontalAlignment='Right' VerticalAlignment='Bottom' Margin='0,0,22,22' Padding='16,14,16,14'
        CornerRadius='16' Background='#F21A1630' BorderBrush='#55FFFFFF' BorderThickness='1'>
  <Border.Effect><DropShadowEffect BlurRadius='28' ShadowDepth='6' Opacity='0.55' Color='#000000'/></Border.Effect>
  <StackPanel>
    <TextBlock x:Name='Title' FontSize='15' FontWeight='Bold' Foreground='#FFFFFF' TextWrapping='Wrap'/>
    <TextBlock x:Name='Body' FontSize='12.5' Foreground='#D9FFFFFF' TextWrapping='Wrap' Margin='0,8,0,12' LineHeight='19'/>
    <Button x:Name='Ok' HorizontalAlignment='Left' Cursor='Hand' Foreground='#FFFFFF' FontSize='12.5' FontWeight='SemiBold' Content='Got it'>
      <Button.Template>
        <ControlTemplate TargetType='Button'>
          <Border Background='#7C5CFF' CornerRadius='10' Padding='16,7'><ContentPresenter/></Border>
        </ControlTemplate>
      </Button.Template>
    </Button>
  </StackPanel>
</Border>";

        static void Show(Grid root, string appName, string version, string notes)
        {
            // Parsed from a string so the build never cares about .xaml naming.
            Border card;
            // A parse failure only skips the card. It never reaches the caller.
            try { card = (Border)System.Windows.Markup.XamlReader.Parse(CardXaml); }
            catch { return; }

            ((TextBlock)card.FindName("Title")).Text = "✨ What's new in " + appName + " " + version;
            ((TextBlock)card.FindName("Body")).Text = notes;

            // Span all of the root grid's rows and columns, so it floats over everything.
            Grid.SetRowSpan(card, Math.Max(1, root.RowDefinitions.Count));
            // Without spanning every row and column, the card would sit in cell 0,0 only. Math.Max
            // keeps the span at least 1 on a grid with no definitions.
            Grid.SetColumnSpan(card, Math.Max(1, root.ColumnDefinitions.Count));
            // Kept high so the card sits above anything else added to the root grid.
            Panel.SetZIndex(card, 1001);
            // Starts fully transparent, so the 250 ms fade-in has nothing to jump from.
            card.Opacity = 0;
            root.Children.Add(card);
            card.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));

            var ok = (Button)card.FindName("Ok");
            ok.Click += delegate
            {
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
                // The card is removed only after the 180 ms fade ends. Removing it at once would
                // cut the fade off.
                fade.Completed += delegate { root.Children.Remove(card); };
                card.BeginAnimation(UIElement.OpacityProperty, fade);
            };
        }
    }
}
