/*
 * Splash screen showing the product name, the three-part assembly version and a status line with
 * an optional done/total counter. Callers report progress through SetProgress, which only ever
 * raises the bar. BeginPhase starts a new phase and is the one path that moves the bar back to
 * zero.
 */
using System;
using System.Windows;

namespace Calvomex.ModManager.Views
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Total the counter's width was last measured for; 0 while the counter is hidden.
        /// </summary>
        private int _counterTotal;
        public SplashWindow()
        {
            InitializeComponent();
            Title = "Calvomex's WoWs Mod Manager";
            ProductText.Text = "WoWs Mod Manager";
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (ver != null) VersionText.Text = ver.ToString(3);
        }

        /// <summary>Progress updater: monotonic percent plus an optional done/total counter.</summary>
        public void SetProgress(string text, double percent, int done = -1, int total = -1)
        {
            if (text != null) StatusText.Text = text;
            // The default total of -1 leaves the counter untouched, and 0 hides it.
            if (total >= 0) SetCounter(done, total);
            // Example: 150 clamps to 100, and a later 35 after 40 leaves the bar at 40.
            double clamped = percent < 0 ? 0 : (percent > 100 ? 100 : percent);
            if (clamped > ProgressBar.Value) ProgressBar.Value = clamped;
        }

        private void SetCounter(int done, int total)
        {
            if (total <= 0)
            {
                CounterText.Visibility = Visibility.Collapsed;
                CounterText.Text = string.Empty;
                _counterTotal = 0;
                return;
            }
            if (total != _counterTotal)
            {
                // Size once for the widest possible string ("N/N") so the right-anchored counter never shifts.
                _counterTotal = total;
                // NaN restores automatic width so the measurement is not capped by the previous
                // fixed width.
                CounterText.Width = double.NaN;
                CounterText.Text = total + "/" + total;
                CounterText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                CounterText.Width = CounterText.DesiredSize.Width;
            }
            CounterText.Text = done + "/" + total;
            CounterText.Visibility = Visibility.Visible;
        }

        /// <summary>Resets the counter for the next determinate phase; the bar resumes from zero for its 0–100 range.</summary>
        public void BeginPhase(string text)
        {
            StatusText.Text = text ?? string.Empty;
            SetCounter(0, 0);
            ProgressBar.Value = 0;
        }
    }
}
