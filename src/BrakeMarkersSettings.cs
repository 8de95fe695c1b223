/*
 * Builds the plugin's WPF settings panel: a checkbox that switches beeps on and off, a 0–100
 * volume slider with a percent readout, a button that plays a test countdown, and help and status
 * text. The checkbox and slider write straight to the plugin instance passed in. The loading flag
 * lets the code set the slider from the plugin without that change being sent back through
 * SetVolume.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Elvezo.BrakeMarkers
{
    public class BrakeMarkersSettings : UserControl
    {
        private readonly BrakeMarkersPlugin plugin;
        private readonly Slider slider;
        private readonly TextBlock pctText;
        /// <summary>
        /// True only while the code itself sets the slider, so the ValueChanged handler updates the
        /// label but skips SetVolume.
        /// </summary>
        private bool loading;

        public BrakeMarkersSettings(BrakeMarkersPlugin p)
        {
            plugin = p;

            StackPanel root = new StackPanel { Margin = new Thickness(20), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            root.Children.Add(Text("Elvezo Brake Markers", 20, FontWeights.Bold));
            root.Children.Add(Text("Beeps at 3, 2 and 1 seconds before each braking point, then a long tone at the point.", 13, FontWeights.Normal, 4));

            CheckBox cbBeeps = new CheckBox { Content = "Beeps on", IsChecked = p.BeepsEnabled, Margin = new Thickness(0, 18, 0, 0), FontSize = 14 };
            // Each handler writes the plugin property directly, so a toggle takes effect at once
            // with no save step.
            cbBeeps.Checked += (s, e) => plugin.BeepsEnabled = true;
            cbBeeps.Unchecked += (s, e) => plugin.BeepsEnabled = false;
            root.Children.Add(cbBeeps);

            root.Children.Add(Text("Beep volume", 14, FontWeights.SemiBold, 18));
            DockPanel volRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            pctText = new TextBlock { Width = 56, FontSize = 16, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(pctText, Dock.Right);
            volRow.Children.Add(pctText);
            slider = new Slider { Minimum = 0, Maximum = 100, SmallChange = 1, LargeChange = 10, TickFrequency = 5, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
            volRow.Children.Add(slider);
            root.Children.Add(volRow);

            loading = true;
            slider.Value = p.VolumePercent;
            pctText.Text = p.VolumePercent + " %";
            loading = false;

            slider.ValueChanged += (s, e) =>
            {
                // Rounds the slider's double to a whole percent, so 34.6 shows as "35 %" and 35 is
                // passed to SetVolume.
                int v = (int)Math.Round(slider.Value);
                pctText.Text = v + " %";
                if (!loading) plugin.SetVolume(v, true);
            };

            Button test = new Button { Content = "Play test countdown", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            test.Click += (s, e) => PlayTest();
            root.Children.Add(test);

            root.Children.Add(Text("Wheel buttons: in Controls and events, bind the actions VolumeUp / VolumeDown (10 % steps) and ToggleBeeps. The beeps play on the default Windows sound device, so the Windows volume mixer's SimHub slider also affects them.", 12, FontWeights.Normal, 18));
            // The status is read once, when the panel is built, and is not refreshed afterwards.
            root.Children.Add(Text("Status: " + p.StatusText, 12, FontWeights.Normal, 10));

            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // Re-reads the plugin volume each time the panel is shown, because it may have changed
            // elsewhere since construction. The loading guard keeps this refresh from calling
            // SetVolume again.
            Loaded += (s, e) =>
            {
                loading = true;
                slider.Value = plugin.VolumePercent;
                pctText.Text = plugin.VolumePercent + " %";
                loading = false;
            };
        }

        private static TextBlock Text(string t, double size, FontWeight w, double top = 4)
        {
            return new TextBlock { Text = t, FontSize = size, FontWeight = w, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
        }

        /// <summary>
        /// Runs on a background thread so the three one-second waits don't freeze the UI. Being a
        /// background thread, it won't keep the process alive if it is still running at exit.
        /// </summary>
        private static void PlayTest()
        {
            Thread t = new Thread(() =>
            {
                for (int i = 0; i < 3; i++) { Beeper.Count(); Thread.Sleep(1000); }
                Beeper.Brake();
            });
            t.IsBackground = true;
            t.Name = "BrakeMarkersTest";
            t.Start();
        }
    }
}
