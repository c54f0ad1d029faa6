using Calvomex.ModManager.Models;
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
}
