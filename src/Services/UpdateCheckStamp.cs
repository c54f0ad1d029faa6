using System;
using System.Globalization;
using System.Windows;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// The one place the "last update check" timestamp is written. Stamps round-trip
    /// ("o") so a read back recovers the exact instant, and the change is announced
    /// only after the configuration has been saved.
    /// </summary>
    public static class UpdateCheckStamp
    {
        private const string StoredFormat = "o";

        /// <summary>
        /// Raised on the UI thread once a recorded stamp has been saved.
        /// </summary>
        public static event Action Changed;

        // May be called off the UI thread, so saving and the event are marshalled to the dispatcher.
        public static void Record(ConfigurationService configuration)
        {
            if (configuration?.Config?.Options == null)
                return;
            try
            {
                configuration.Config.Options.LastUpdateCheck =
                    DateTime.Now.ToString(StoredFormat, CultureInfo.InvariantCulture);
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                    SaveAndNotify(configuration);
                else
                    dispatcher.BeginInvoke((Action)(() => SaveAndNotify(configuration)));
            }
            catch (Exception ex)
            {
                Logger.Error("Could not record the update-check timestamp", ex);
            }
        }

        private static void SaveAndNotify(ConfigurationService configuration)
        {
            try
            {
                configuration.Save();
                Changed?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error("Could not save the update-check timestamp", ex);
            }
        }

        /// <summary>Null when nothing has been recorded, or the stored value does not parse.</summary>
        public static DateTime? Read(ConfigurationService configuration)
        {
            string stored = configuration?.Config?.Options?.LastUpdateCheck;
            if (string.IsNullOrWhiteSpace(stored))
                return null;
            return DateTime.TryParse(stored, CultureInfo.InvariantCulture,
                                     DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed
                : (DateTime?)null;
        }
    }
}
