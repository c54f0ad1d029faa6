using System;
using System.Windows;
using System.Windows.Media;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Enlarges the whole interface by scaling it on one ScaleTransform that wraps the
    /// root layout. The window's minimum and current size grow with it, kept inside
    /// the screen's work area.
    /// </summary>
    public static class UiScaleService
    {
        public const double Minimum = 1.0;
        public const double Maximum = 2.0;

        /// <summary>The scale actually applied now, already fitted to this screen.</summary>
        public static double Current { get; private set; } = Minimum;

        private static readonly double[] Steps = { Minimum, 1.25, 1.5, 1.75, Maximum };

        private static Window _window;
        private static ScaleTransform _transform;
        private static double _baseMinWidth;
        private static double _baseMinHeight;

        /// <summary>
        /// The levels whose scaled minimum window size still fits this screen's work area.
        /// Never empty: 100% is returned when nothing else fits.
        /// </summary>
        public static double[] Available()
        {
            double maxScale = Math.Min(
                SystemParameters.WorkArea.Width / (_baseMinWidth > 0 ? _baseMinWidth : 960),
                SystemParameters.WorkArea.Height / (_baseMinHeight > 0 ? _baseMinHeight : 600));
            double[] kept = Array.FindAll(Steps, step => step <= maxScale + 0.001);
            return kept.Length > 0 ? kept : new[] { Minimum };
        }

        /// <summary>The fitted value of a candidate scale - the same clamp Apply gives it.</summary>
        public static double Sanitize(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                return Minimum;
            // The largest available level not above the requested value.
            double[] fit = Available();
            double best = fit[0];
            foreach (double step in fit)
                if (step <= value + 0.001)
                    best = step;
            return best;
        }

        public static void Attach(Window window, ScaleTransform transform)
        {
            _window = window;
            _transform = transform;
            _baseMinWidth = window.MinWidth;
            _baseMinHeight = window.MinHeight;
            Apply(Current);
        }

        public static void Apply(double scale)
        {
            double previous = Current;
            Current = Sanitize(scale);
            if (_transform == null || _window == null)
                return;
            try
            {
                _transform.ScaleX = Current;
                _transform.ScaleY = Current;
                _window.MinWidth = _baseMinWidth * Current;
                _window.MinHeight = _baseMinHeight * Current;
                if (_window.WindowState == WindowState.Normal && previous > 0 && Math.Abs(Current - previous) > 0.001)
                {
                    // Resize the window by the same factor, kept inside the work area.
                    double factor = Current / previous;
                    var work = SystemParameters.WorkArea;
                    _window.Width = Math.Max(_window.MinWidth, Math.Min(work.Width, _window.Width * factor));
                    _window.Height = Math.Max(_window.MinHeight, Math.Min(work.Height, _window.Height * factor));
                    if (_window.Left + _window.Width > work.Right)
                        _window.Left = Math.Max(work.Left, work.Right - _window.Width);
                    if (_window.Top + _window.Height > work.Bottom)
                        _window.Top = Math.Max(work.Top, work.Bottom - _window.Height);
                }
                else if (_window.WindowState == WindowState.Normal)
                {
                    if (_window.Width < _window.MinWidth) _window.Width = _window.MinWidth;
                    if (_window.Height < _window.MinHeight) _window.Height = _window.MinHeight;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to apply the interface scale", ex);
            }
        }
    }
}
