/*
 * Holds default status and error text for install steps, plus a record of manifest read results
 * whose Selection prefers a non-empty saved selection over the installed list.
 */
using System;
using System.Collections.Generic;

namespace Calvomex.ModManager.Services
{
    public class InstallLabels
    {
        public string Installing = "Installing";
        public string Downloading = "Downloading";
        public string Unpacking = "Unpacking";
        public string Removing = "Removing";
        public string Cleaning = "Cleaning mods folders...";
        public string Patching = "Patching";
        public string CleanInstallBlocked = "Clean install could not empty the mod folders - close the game and any Explorer window showing them";
        /// <summary>
        /// Format template with three positional placeholders, {0} to {2}.
        /// </summary>
        public string PatchFailed = "Patch could not be applied: {0} - {1} ({2})";
        public string PatchGameChanged = "This game version changed {0}. The affected options were skipped - an updated modpack is needed.";
        public string PatchUnsupported = "This option requires a newer version of the application: {0}";
    }

    public sealed class ManifestState
    {
        public bool Missing;
        public List<string> SavedSelection;
        public List<string> Selection
        {
            // A null or empty SavedSelection falls back to Installed, so an empty saved list with
            // Installed [A, B] yields [A, B]; the list itself is returned, not a copy.
            get { return SavedSelection != null && SavedSelection.Count > 0 ? SavedSelection : Installed; }
        }
        /// <summary>
        /// Starts true, so a new instance reads as successful until Ok is cleared.
        /// </summary>
        public bool Ok = true;
        public string Error = string.Empty;
        public List<string> Installed = new List<string>();
        public string Version = string.Empty;
    }
}
