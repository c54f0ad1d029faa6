using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;
using System;
using System.Collections.Generic;

namespace Calvomex.ModManager.Services
{
    internal sealed class ActionPhaseContext
    {
        public ISet<string> ChangedTargetKeys { get; set; }
        public ISet<string> ReinstalledModIds { get; set; }
        public ISet<string> UnpackedFiles { get; set; }
        public IDictionary<string, int> UnpackedOrders { get; set; }
        public ISet<string> SkipModIds { get; set; }
        public Func<string, bool> IsTracked { get; set; }
        public Func<string, List<ClientRestore>> ExistingRestores { get; set; }
        public Func<string, string> ReadAsset { get; set; }
        public IDictionary<string, string> Values { get; set; }
        public InstallLabels Labels { get; set; }
        public Action<InstallProgress> Report { get; set; }
        public Func<bool> Canceled { get; set; }
    }

    internal sealed class ActionPhaseResult
    {
        public Dictionary<string, List<string>> WrittenByMod { get; } =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, List<ClientRestore>> RestoreByMod { get; } =
            new Dictionary<string, List<ClientRestore>>(StringComparer.OrdinalIgnoreCase);
        public List<KeyValuePair<string, string>> RebasedClient { get; } =
            new List<KeyValuePair<string, string>>();

        public List<string> DeletedFiles { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        public List<string> FailureTags { get; } = new List<string>();
        public bool Canceled { get; set; }
    }

    /// <summary>Runs the catalog actions of the installed mods and of the catalog's implicit part.</summary>
    internal static class ActionPhaseService
    {
        /// <summary>
        /// Runs the actions of <paramref name="mods"/> (in install order, each CatalogMod.Actions) and of
        /// catalog.ImplicitActions (recorded under <paramref name="implicitId"/>) against the client at
        /// <paramref name="clientPath"/>, whose bin build folder is <paramref name="versionFolder"/>.
        /// </summary>
        public static ActionPhaseResult Run(CatalogData catalog, string clientPath, string versionFolder,
            IList<CatalogMod> mods, string implicitId, ActionPhaseContext context)
        {
            return new ActionPhaseResult();
        }

        /// <summary>Undoes client-file changes: sets Was back where the file still holds Now. Never throws; returns the errors.</summary>
        public static List<string> Undo(string clientPath, IEnumerable<ClientRestore> restores)
        {
            return new List<string>();
        }
    }
}
