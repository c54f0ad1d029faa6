/*
 * Applies catalog actions to game files and keeps undo records for client files. Run picks the
 * actions that apply to the chosen mods and groups them by target file. It skips groups where
 * nothing changed and drops actions this code cannot read, then hands each group to RunPriority or
 * RunFile. RunFile edits an in-memory copy through Apply's text, XML, JSON, translation and sprite
 * editors, records each client change through Difference and writes the file once through
 * WriteAtomic. Undo later puts the stored Was back through UndoOne. All state between calls
 * travels in the context and result objects; the static members are constants and a read-only set.
 */
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;
using Calvomex.ModManager.Services.Native;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Inputs for one Run call. The sets, UnpackedOrders, ExistingRestores, Report, Canceled and
    /// Labels may be null and then count as empty or absent. ReadAsset is called without a check
    /// whenever an action names a Base or a Diff.
    /// </summary>
    internal sealed class ActionPhaseContext
    {
        /// <summary>
        /// TargetKey values whose actions changed; one match anywhere in a file's group makes the
        /// whole group run.
        /// </summary>
        public ISet<string> ChangedTargetKeys { get; set; }
        /// <summary>
        /// Owner ids whose file groups all run again, since any action of theirs puts its group to
        /// work.
        /// </summary>
        public ISet<string> ReinstalledModIds { get; set; }
        /// <summary>
        /// Relative paths, built as RelativeTarget builds them, of files just unpacked from mods; a
        /// group on such a file always runs.
        /// </summary>
        public ISet<string> UnpackedFiles { get; set; }
        /// <summary>
        /// Install order of the mod that supplied each unpacked file, keyed like UnpackedFiles;
        /// RunFile compares it with an action's BaseOrder.
        /// </summary>
        public IDictionary<string, int> UnpackedOrders { get; set; }
        /// <summary>
        /// Mod ids left out entirely: their actions do not run and they do not count for
        /// RequiresAny or ExcludesAny.
        /// </summary>
        public ISet<string> SkipModIds { get; set; }
        public Func<string, bool> IsTracked { get; set; }
        /// <summary>
        /// Returns the records an owner stored in an earlier run. RunFile undoes them before
        /// reapplying, RunPriority takes its Was from them, and Run keeps the ones for files not
        /// run now.
        /// </summary>
        public Func<string, List<ClientRestore>> ExistingRestores { get; set; }
        /// <summary>
        /// Returns an asset's text by name; used for Base copies and ApplyDiff diffs.
        /// </summary>
        public Func<string, string> ReadAsset { get; set; }
        public IDictionary<string, string> Values { get; set; }
        /// <summary>
        /// Message formats; Run uses a default InstallLabels when this is null.
        /// </summary>
        public InstallLabels Labels { get; set; }
        /// <summary>
        /// Receives one item per file group that runs, with Finishing set.
        /// </summary>
        public Action<InstallProgress> Report { get; set; }
        /// <summary>
        /// Polled before each file group; a group already started runs to its end.
        /// </summary>
        public Func<bool> Canceled { get; set; }
    }

    /// <summary>
    /// Everything one Run produced; the dictionaries are keyed by owner id, ignoring case.
    /// </summary>
    internal sealed class ActionPhaseResult
    {
        /// <summary>
        /// Files that did not exist and were created from the game's copy, listed under each owner
        /// that had at least one action succeed on them.
        /// </summary>
        public Dictionary<string, List<string>> WrittenByMod { get; } =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per owner, the full list to store: stored records of files not run now first, then this
        /// run's records in the order they were applied.
        /// </summary>
        public Dictionary<string, List<ClientRestore>> RestoreByMod { get; } =
            new Dictionary<string, List<ClientRestore>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pairs of relative path and owner where a stored change could not be found in the client
        /// file, so the new changes went on top of the file as it was.
        /// </summary>
        public List<KeyValuePair<string, string>> RebasedClient { get; } =
            new List<KeyValuePair<string, string>>();

        public List<string> DeletedFiles { get; } = new List<string>();
        /// <summary>
        /// Entries read "owner: message"; each one is added together with one FailureTags entry, in
        /// the same order.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
        /// <summary>
        /// Codes such as PATCH_FAILED or PATCH_UNSUPPORTED, or the ErrorClassifier tag of a write
        /// or priority failure.
        /// </summary>
        public List<string> FailureTags { get; } = new List<string>();
        /// <summary>
        /// Set when Canceled returned true; the groups from that point on were not touched.
        /// </summary>
        public bool Canceled { get; set; }
    }

    /// <summary>Runs the catalog actions of the installed mods and of the catalog's implicit part.</summary>
    /// <remarks>
    /// Paths in the context and the result are relative to the game folder, built as Brand.ResModsRoot builds
    /// them. RequiresAny/ExcludesAny are judged against the ids of <c>mods</c> (minus SkipModIds). The actions
    /// on one file run together, in Order, when one of their TargetKeys is in ChangedTargetKeys, one of them
    /// belongs to a mod in ReinstalledModIds, or the file is in UnpackedFiles. A file that exists is changed in
    /// place (each action leaves its own result as it is when run again); a client file first has the changes
    /// stored for those mods taken out, so its records keep the first Was. A missing one is made from the game's copy and recorded in WrittenByMod for the mods whose
    /// actions succeeded on it. RestoreByMod holds the whole list of records of every mod that owns an action
    /// on a client file (or the process priority) run now.
    /// </remarks>
    internal static class ActionPhaseService
    {
        // Names this build gives the actions the code has helpers for but no type name (CatalogAction names
        // only the patch types and XmlSet): chosen in the style of the patch types.
        internal const string ReplaceSprite = "ReplaceSprite";           // Target atlas, Path sprite name, Image picture
        internal const string ReplaceTranslation = "ReplaceTranslation"; // Target .mo, Match msgid, Value translation
        internal const string ProcessPriority = "ProcessPriority";       // Value CpuPriorityClass of Brand.ProcessPriorityExecutables
        // The Scope of a patch on a file Brand.ClientPatchTargets names (relative to the game folder).
        private const string ClientScope = "Client";

        /// <summary>
        /// Any attribute name outside this set makes Unsupported reject the action, so an action
        /// carrying an attribute this code does not read is reported and left out instead of run.
        /// </summary>
        private static readonly HashSet<string> KnownAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Type", "Target", "Path", "Value", "Scope", "Expect", "ExpectFiles", "Reason", "Order", "Eol", "Regex", "All",
            "Match", "Anchor", "Where", "Select", "If", "From", "To", "Inner", "Diff", "Image", "Base", "BaseFrom",
            "BaseOrder", "RequiresAny", "ExcludesAny"
        };

        /// <summary>
        /// Thrown for an expected failure of one action; RunFile catches it like any other
        /// exception, and Fail shows its message.
        /// </summary>
        private sealed class Failure : Exception
        {
            public Failure(string message) : base(message) { }
        }

        /// <summary>
        /// Runs the actions of <paramref name="mods"/> (in install order, each CatalogMod.Actions) and of
        /// catalog.ImplicitActions (recorded under <paramref name="implicitId"/>) against the client at
        /// <paramref name="clientPath"/>, whose bin build folder is <paramref name="versionFolder"/>.
        /// </summary>
        public static ActionPhaseResult Run(CatalogData catalog, string clientPath, string versionFolder,
            IList<CatalogMod> mods, string implicitId, ActionPhaseContext context)
        {
            var result = new ActionPhaseResult();
            var labels = context.Labels ?? new InstallLabels();
            // Mods in SkipModIds drop out here, before they can satisfy RequiresAny or
            // ExcludesAny.
            var run = mods.Where(m => context.SkipModIds == null || !context.SkipModIds.Contains(m.Id)).ToList();
            var selected = new HashSet<string>(run.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
            // Implicit actions come first, under implicitId. implicitId is not in selected unless
            // a mod carries the same id, so it cannot satisfy RequiresAny on its own. The query is
            // lazy and runs when the groups are enumerated.
            var owned = catalog.ImplicitActions.Select(a => new KeyValuePair<string, CatalogAction>(implicitId, a))
                .Concat(run.SelectMany(m => m.Actions.Select(a => new KeyValuePair<string, CatalogAction>(m.Id, a))))
                .Where(p => (p.Value.RequiresAny.Count == 0 || p.Value.RequiresAny.Any(selected.Contains))
                            && !p.Value.ExcludesAny.Any(selected.Contains));

            var rerun = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths compare ignoring case. Process priority actions have no file (RelativeTarget
            // gives null), so they group by TargetKey instead.
            var files = owned.GroupBy(p => RelativeTarget(versionFolder, p.Value) ?? p.Value.TargetKey(),
                StringComparer.OrdinalIgnoreCase);
            foreach (var group in files)
            {
                // OrderBy is stable, so actions with equal Order stay implicit first, then in
                // install order.
                var actions = group.OrderBy(p => p.Value.Order).ToList();
                // rel comes from the first action after ordering; it is null for the process
                // priority group.
                string rel = RelativeTarget(versionFolder, actions[0].Value);
                // A group runs only when something about it changed: one of its TargetKeys, a
                // reinstalled owner or a freshly unpacked file. Otherwise its file and stored
                // records are left alone.
                if (!(actions.Any(p => context.ChangedTargetKeys?.Contains(p.Value.TargetKey()) == true
                                       || context.ReinstalledModIds?.Contains(p.Key) == true)
                      || (rel != null && context.UnpackedFiles?.Contains(rel) == true)))
                    continue;
                // Checked only between groups, so cancellation never stops a group halfway.
                if (context.Canceled?.Invoke() == true)
                {
                    result.Canceled = true;
                    break;
                }

                context.Report?.Invoke(new InstallProgress { Text = labels.Patching + " " + (rel == null ? ProcessPriority : Path.GetFileName(rel)), Finishing = true });
                var ready = new List<KeyValuePair<string, CatalogAction>>();
                foreach (var pair in actions)
                {
                    // Each action is judged alone; the supported actions of a group still run when
                    // others are rejected.
                    string unknown = Unsupported(pair.Value, rel);
                    if (unknown == null) { ready.Add(pair); continue; }
                    Logger.Stage("PATCHSKIP", pair.Key + ": " + group.Key + " - not understood: " + unknown);
                    // A new InstallService is made only to look up the owner's display name.
                    result.Errors.Add(pair.Key + ": " + string.Format(labels.PatchUnsupported, new InstallService(catalog).DisplayName(pair.Key)));
                    result.FailureTags.Add("PATCH_UNSUPPORTED");
                }

                if (ready.Count == 0) continue;
                // The key "owner>path" marks the stored records this run replaces, and the merge
                // after the loop drops stored records that carry these keys. Priority records use
                // ProcessPriority as Path, so the same key matches them. ready[0] decides the
                // scope for the whole group.
                if (rel == null || IsClient(ready[0].Value))
                    foreach (var pair in ready) rerun.Add(pair.Key + ">" + (rel ?? ProcessPriority));
                // The first ready action's type decides how the whole group runs.
                if (string.Equals(ready[0].Value.Type, ProcessPriority, StringComparison.OrdinalIgnoreCase))
                    RunPriority(catalog, ready, context, result, labels);
                else
                    RunFile(catalog, clientPath, versionFolder, rel, ready, context, result, labels);
            }

            // The records of the files not run now stay as they were stored.
            foreach (var pair in result.RestoreByMod)
                pair.Value.InsertRange(0, (context.ExistingRestores?.Invoke(pair.Key) ?? new List<ClientRestore>())
                    .Where(r => !rerun.Contains(pair.Key + ">" + r.Path)));
            // Example: mod A stored records for files X and Y, and only X ran now. A's list is
            // then Y's stored records followed by X's new ones.
            return result;
        }

        /// <summary>Undoes client-file changes: sets Was back where the file still holds Now. Never throws; returns the errors.</summary>
        public static List<string> Undo(string clientPath, IEnumerable<ClientRestore> restores)
        {
            var errors = new List<string>();
            // Restores are reversed before grouping, and GroupBy keeps that order inside each
            // file, so the latest change is undone first, just as the changes were stacked. A null
            // Path groups under the empty string.
            foreach (var file in restores.Reverse().GroupBy(r => r.Path ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // The process priority has no file; its records are compared with the live
                    // priority.
                    if (file.Any(r => string.Equals(r.Type, ProcessPriority, StringComparison.OrdinalIgnoreCase)))
                    {
                        // A priority that no longer equals Now has been changed since and is left
                        // as it is.
                        foreach (var restore in file)
                            if (CatalogActionInstaller.ReadPriority() == restore.Now)
                                CatalogActionInstaller.SetPriority(restore.Was);
                        continue;
                    }

                    string full = Path.Combine(clientPath, file.Key);
                    // A file that no longer exists has nothing to restore.
                    if (!File.Exists(full)) continue;
                    byte[] data = File.ReadAllBytes(full);
                    string text = Decode(data);
                    // A record whose text is gone is logged and skipped; the other records of the
                    // file still apply.
                    foreach (var restore in file)
                        if (!UndoOne(ref text, restore))
                            Logger.Stage("PATCHSKIP", "restore of " + file.Key + ": the file no longer holds what the mod wrote");
                    // Compared as decoded text, so a file where the undo found nothing is not
                    // rewritten; the byte order mark is kept as found.
                    if (text != Decode(data)) WriteAtomic(full, Encode(text, HasBom(data)));
                    Logger.Stage("RESTORE", file.Key);
                }
                catch (Exception ex)
                {
                    // One file's failure is recorded, and the loop goes on with the next file.
                    errors.Add(file.Key + ": " + ErrorClassifier.Describe(ex, Path.Combine(clientPath, file.Key)));
                }
            }

            return errors;
        }

        private static bool IsClient(CatalogAction action)
        {
            return string.Equals(action.Scope, ClientScope, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The engine config is named by the word EngineConfig instead of a path, and only through
        /// XmlSet.
        /// </summary>
        private static bool IsEngineConfig(CatalogAction action)
        {
            return string.Equals(action.Type, "XmlSet", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(action.Target, "EngineConfig", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The file an action changes, relative to the game folder; null for the process priority.</summary>
        internal static string RelativeTarget(string version, CatalogAction action)
        {
            if (string.Equals(action.Type, ProcessPriority, StringComparison.OrdinalIgnoreCase)) return null;
            // The EngineConfig target maps to engine_config.xml under the mods root of this build.
            if (IsEngineConfig(action)) return Path.Combine(Brand.ResModsRoot(version), "engine_config.xml");
            string target = Native(action.Target);
            // Client targets are already relative to the game folder; all others sit under the
            // mods root. Example: Target "gui/x.xml" becomes ResModsRoot(version) combined with
            // gui and x.xml, using native separators.
            return IsClient(action) ? target : Path.Combine(Brand.ResModsRoot(version), target);
        }

        /// <summary>
        /// Both slash kinds become the platform separator, so catalog paths match paths built with
        /// Path.Combine; null becomes empty.
        /// </summary>
        private static string Native(string path)
        {
            return (path ?? string.Empty).Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>What this build does not understand in the action, or null.</summary>
        private static string Unsupported(CatalogAction action, string rel)
        {
            // The first unknown attribute name is returned as the reason.
            string unknown = action.AttributeNames.FirstOrDefault(n => !KnownAttributes.Contains(n));
            if (unknown != null) return unknown;
            bool known = action.IsPatch() || IsEngineConfig(action)
                         || new[] { ReplaceSprite, ReplaceTranslation, ProcessPriority }.Contains(action.Type, StringComparer.OrdinalIgnoreCase);
            if (!known) return "Type=" + action.Type;
            // Client scope is allowed only for patch types, and only on files listed in
            // Brand.ClientPatchTargets, compared ignoring case.
            if (IsClient(action) && !(action.IsPatch() && Brand.ClientPatchTargets.Contains(rel, StringComparer.OrdinalIgnoreCase)))
                return "Scope=" + action.Scope + " Target=" + action.Target;
            // Outside the client scope, only an empty Scope or "Mods" is accepted.
            if (!IsClient(action) && !string.IsNullOrEmpty(action.Scope) && !string.Equals(action.Scope, "Mods", StringComparison.OrdinalIgnoreCase))
                return "Scope=" + action.Scope;
            return null;
        }

        /// <summary>
        /// Logs the failure and adds the labelled message naming owner, target and exception text,
        /// plus a tag: PATCH_FAILED unless the caller passes a classified one.
        /// </summary>
        private static void Fail(ActionPhaseResult result, InstallLabels labels, CatalogData catalog, string owner, string target,
            Exception ex, string tag = "PATCH_FAILED")
        {
            Logger.Stage("PATCHFAIL", owner + ": " + target + " - " + ex.Message);
            result.Errors.Add(owner + ": " + string.Format(labels.PatchFailed, new InstallService(catalog).DisplayName(owner), target, ex.Message));
            result.FailureTags.Add(tag);
        }

        /// <summary>
        /// Runs the priority actions in order. When several owners set a priority, the last value
        /// stays in force, and each owner records its own Was and Now.
        /// </summary>
        private static void RunPriority(CatalogData catalog, List<KeyValuePair<string, CatalogAction>> actions, ActionPhaseContext context,
            ActionPhaseResult result, InstallLabels labels)
        {
            foreach (var pair in actions)
            {
                try
                {
                    // An earlier run's Was is kept, so a rerun does not record the priority it set
                    // itself as the one to go back to.
                    var stored = context.ExistingRestores?.Invoke(pair.Key)?.FirstOrDefault(r => string.Equals(r.Type, ProcessPriority, StringComparison.OrdinalIgnoreCase));
                    string was = stored != null ? stored.Was : CatalogActionInstaller.ReadPriority();
                    // The priority is set only when it differs from the current one.
                    if (CatalogActionInstaller.ReadPriority() != pair.Value.Value) CatalogActionInstaller.SetPriority(pair.Value.Value);
                    Restores(result, pair.Key).Add(new ClientRestore { Path = ProcessPriority, Type = ProcessPriority, Was = was, Now = pair.Value.Value });
                    Logger.Stage("ACTION", pair.Key + ": process priority " + pair.Value.Value);
                }
                catch (Exception ex)
                {
                    Fail(result, labels, catalog, pair.Key, ProcessPriority, ex, ErrorClassifier.Classify(ex));
                }
            }
        }

        /// <summary>
        /// Get-or-create. Calling it also makes sure the owner appears in RestoreByMod even without
        /// new records, so Run carries over its stored records of other files.
        /// </summary>
        private static List<ClientRestore> Restores(ActionPhaseResult result, string owner)
        {
            if (!result.RestoreByMod.TryGetValue(owner, out var restores)) result.RestoreByMod[owner] = restores = new List<ClientRestore>();
            return restores;
        }

        /// <summary>
        /// Applies one file's actions in order to an in-memory copy and writes it once at the end.
        /// An action that throws is reported, and the next action works on the last good copy.
        /// </summary>
        private static void RunFile(CatalogData catalog, string clientPath, string version, string rel,
            List<KeyValuePair<string, CatalogAction>> actions, ActionPhaseContext context, ActionPhaseResult result,
            InstallLabels labels)
        {
            var lead = actions[0].Value;
            bool client = IsClient(lead);
            string full = Path.Combine(clientPath, rel);
            int order = -1;
            // order stays -1 when no unpacked mod supplied the file; BaseOrder is then ignored.
            bool supplied = context.UnpackedOrders != null && context.UnpackedOrders.TryGetValue(rel, out order);
            // original is null when the file does not exist yet.
            byte[] original = File.Exists(full) ? File.ReadAllBytes(full) : null;
            // Only non-client files are made from the game's copy. A missing client file leaves
            // data null, and every action then fails with "the file is missing".
            byte[] data = original ?? (client ? null : GameBase(clientPath, version, lead, context));
            if (original == null && data != null) Logger.Stage("PATCHBASE", rel + " from the game's copy");

            if (client)
            {
                // Owners are taken in reverse order of their first action, so the changes applied
                // last come out first. Within an owner, stored records for this file are undone
                // latest first; a record that is not found is listed in RebasedClient.
                foreach (var owner in actions.Select(p => p.Key).Distinct(StringComparer.OrdinalIgnoreCase).Reverse())
                {
                    // Called even when data is null, so the owner still gets a RestoreByMod entry.
                    Restores(result, owner);
                    if (data == null) continue;
                    string text = Decode(data);
                    foreach (var stored in (context.ExistingRestores?.Invoke(owner) ?? new List<ClientRestore>()).AsEnumerable().Reverse())
                        if (string.Equals(stored.Path, rel, StringComparison.OrdinalIgnoreCase) && !UndoOne(ref text, stored))
                            result.RebasedClient.Add(new KeyValuePair<string, string>(rel, owner));
                    // Re-encoded with the same byte order mark, so the actions below see the file
                    // as it was before these owners changed it.
                    data = Encode(text, HasBom(data));
                }
            }

            // Owners with at least one applied action; this decides whether the file is written
            // and who is listed in WrittenByMod.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in actions)
            {
                var action = pair.Value;
                try
                {
                    if (data == null) throw new Failure("the file is missing");
                    // BaseOrder: the action is meant for the file as the mod with that install order supplies it.
                    if (action.BaseOrder >= 0 && supplied && order != action.BaseOrder)
                    {
                        Logger.Stage("PATCHSKIP", pair.Key + ": " + rel + " comes from the mod with order " + order + ", not " + action.BaseOrder);
                        continue;
                    }

                    string text = Decode(data);
                    // A failed gate counts as an error; a failed If below does not.
                    if (!Gate(clientPath, text, action))
                    {
                        Logger.Stage("PATCHGATE", pair.Key + ": " + rel + " is not what the action expects");
                        result.Errors.Add(pair.Key + ": " + string.Format(labels.PatchGameChanged, action.Target));
                        result.FailureTags.Add("PATCH_FAILED");
                        continue;
                    }

                    // If names text, or a regex, that must be present for the action to apply;
                    // without it the action is skipped quietly.
                    if (!string.IsNullOrEmpty(action.If) && !Found(text, action.If, action.Regex))
                    {
                        Logger.Stage("PATCHSKIP", pair.Key + ": " + rel + " - If does not hold");
                        continue;
                    }

                    // Apply returns new bytes and leaves data alone, so a throw here keeps the
                    // previous state for the next action.
                    byte[] next = Apply(catalog, clientPath, version, rel, action, data, context);
                    if (client)
                    {
                        // One record per changed action, taken from the text before and after it.
                        // Records land in the owner's list in the order applied, and Undo reverses
                        // that order.
                        var restore = Difference(Decode(data), Decode(next));
                        if (restore != null)
                        {
                            restore.Path = rel;
                            restore.Type = action.Type;
                            Restores(result, pair.Key).Add(restore);
                        }
                    }

                    data = next;
                    done.Add(pair.Key);
                    Logger.Stage("PATCH", pair.Key + ": " + action.Type + " " + rel + (string.IsNullOrEmpty(action.Reason) ? string.Empty : " (" + action.Reason + ")"));
                }
                catch (Exception ex)
                {
                    Fail(result, labels, catalog, pair.Key, action.Target, ex);
                }
            }

            // Bytes equal to the original are not written, so a rerun that changes nothing leaves
            // the file untouched.
            try
            {
                // A client file is written even when every action failed: the stored changes were taken out.
                if ((done.Count > 0 || client) && data != null && (original == null || !original.SequenceEqual(data)))
                    WriteAtomic(full, data);
                // WrittenByMod lists only files this run created, under the owners whose actions
                // succeeded; a file that already existed is not claimed.
                if (original == null)
                    foreach (var owner in done)
                    {
                        if (!result.WrittenByMod.TryGetValue(owner, out var files)) result.WrittenByMod[owner] = files = new List<string>();
                        files.Add(rel);
                    }
            }
            catch (Exception ex)
            {
                // A write failure is charged to every owner that had an action succeed, each with
                // the classified tag.
                foreach (var owner in done)
                    Fail(result, labels, catalog, owner, rel, ex, ErrorClassifier.Classify(ex));
            }
        }

        /// <summary>The game's own copy of a target: the Base asset, else bin/&lt;v&gt;/res/(BaseFrom or Target).</summary>
        private static byte[] GameBase(string clientPath, string version, CatalogAction lead, ActionPhaseContext context)
        {
            // Base names a catalog asset; its text is encoded as UTF-8 without a byte order mark.
            if (!string.IsNullOrEmpty(lead.Base)) return Encode(context.ReadAsset(lead.Base), false);
            // Example: Target "gui/a.xml" with no BaseFrom reads res/gui/a.xml inside the version
            // folder under Brand.BinDirName.
            string source = IsEngineConfig(lead)
                ? Brand.EngineConfigSource(version)
                : Path.Combine(Brand.BinDirName, version, "res", Native(string.IsNullOrEmpty(lead.BaseFrom) ? lead.Target : lead.BaseFrom));
            string full = Path.Combine(clientPath, source);
            // Null when the game has no such file; RunFile then fails every action of the group.
            return File.Exists(full) ? File.ReadAllBytes(full) : null;
        }

        /// <summary>Expect: text the target must hold; ExpectFiles: files ('|' between them) the game folder must hold.</summary>
        private static bool Gate(string clientPath, string text, CatalogAction action)
        {
            // An empty Expect passes; a regex Expect is tested against the whole text.
            if (!string.IsNullOrEmpty(action.Expect) && !Found(text, action.Expect, action.Regex)) return false;
            // Empty names between bars are skipped, so "a.dll||b.dll" checks two files, and no
            // names at all passes.
            return (action.ExpectFiles ?? string.Empty).Split('|').Select(f => f.Trim()).Where(f => f.Length > 0)
                .All(f => File.Exists(Path.Combine(clientPath, Native(f))));
        }

        /// <summary>
        /// Plain text is an ordinal, case-sensitive substring test; a regex uses default options,
        /// which are case-sensitive too.
        /// </summary>
        private static bool Found(string text, string pattern, bool regex)
        {
            return regex ? Regex.IsMatch(text, pattern) : text.IndexOf(pattern, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Turns one action into new file bytes. Text actions keep the byte order mark and, unless
        /// Eol says otherwise, the line ends they find.
        /// </summary>
        private static byte[] Apply(CatalogData catalog, string clientPath, string version, string rel, CatalogAction action,
            byte[] data, ActionPhaseContext context)
        {
            if (string.Equals(action.Type, ReplaceTranslation, StringComparison.OrdinalIgnoreCase))
            {
                // The .mo data is rewritten with the single msgid Match; a count of zero is taken
                // as "no such entry".
                var replaced = MoCatalog.Rewrite(data, new Dictionary<string, string> { { action.Match, action.Value } }, out int count);
                if (count == 0) throw new Failure("no translation of \"" + action.Match + "\"");
                return replaced;
            }

            if (string.Equals(action.Type, ReplaceSprite, StringComparison.OrdinalIgnoreCase))
                return Sprite(catalog, clientPath, version, rel, action, data);

            bool bom = HasBom(data);
            string text = Decode(data);
            // Line end used where lines are joined: CRLF if the text holds any CRLF, else LF.
            string eol = text.Contains("\r\n") ? "\r\n" : "\n";
            // Text wins over Value when both are given.
            string payload = string.IsNullOrEmpty(action.Text) ? action.Value : action.Text;
            // A type not matched here leaves the text as it is.
            switch (action.Type.ToLowerInvariant())
            {
                case "replacetext": text = ReplaceText(text, action, payload); break;
                case "insertfragment": text = InsertFragment(text, action, payload); break;
                case "deleteline": text = DeleteLines(text, action, eol); break;
                case "deleterange": text = DeleteRange(text, action, eol); break;
                case "applydiff":
                    // The diff comes from the catalog asset named by Diff. Hunks that do not match
                    // are counted and logged, not treated as a failure.
                    text = UnifiedDiff.Apply(text, context.ReadAsset(action.Diff), out _, out int skipped);
                    if (skipped > 0) Logger.Stage("PATCHDIFF", rel + ": " + skipped + " hunk(s) did not match");
                    break;
                case "xpathset": text = Xml(text, doc => XPathSet(doc, action, payload)); break;
                case "xmlset": text = Xml(text, doc => XmlSet(doc, action, payload)); break;
                case "jsonset": text = JsonSet(text, action, payload); break;
            }

            // CRLF first folds every CRLF to LF, so existing CRLFs do not become CR CR LF.
            // Example: "a\r\nb\n" becomes "a\r\nb\r\n".
            if (string.Equals(action.Eol, "CRLF", StringComparison.OrdinalIgnoreCase))
                text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            else if (string.Equals(action.Eol, "LF", StringComparison.OrdinalIgnoreCase))
                text = text.Replace("\r\n", "\n");
            return Encode(text, bom);
        }

        /// <summary>Match (a regex when Regex) becomes the Text or Value; All replaces every match, else the first.</summary>
        private static string ReplaceText(string text, CatalogAction action, string payload)
        {
            // A missing Match is not an error when the payload is already in the file: the change
            // counts as made, so reruns leave the text alone.
            if (!Found(text, action.Match, action.Regex))
            {
                if (payload.Length > 0 && text.Contains(payload)) return text;
                throw new Failure("\"" + action.Match + "\" is not in the file");
            }

            // Regex replacement uses .NET substitution syntax, so $1 in the payload refers to a
            // group and a literal dollar needs $$.
            if (action.Regex) return new Regex(action.Match).Replace(text, payload, action.All ? -1 : 1);
            if (action.All) return text.Replace(action.Match, payload);
            // Only the first ordinal occurrence is replaced. Example: "a=1;a=1" with Match "a=1"
            // and Value "a=2" gives "a=2;a=1".
            int at = text.IndexOf(action.Match, StringComparison.Ordinal);
            return text.Substring(0, at) + payload + text.Substring(at + action.Match.Length);
        }

        /// <summary>Inserts the Text or Value after the Anchor (before it when Where="before"); without an Anchor at the end (or start).</summary>
        private static string InsertFragment(string text, CatalogAction action, string payload)
        {
            // A payload already present counts as inserted, so reruns add nothing. An empty
            // payload also returns the text unchanged, since every string contains it.
            if (text.Contains(payload)) return text;
            bool before = string.Equals(action.Where, "before", StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(action.Anchor)) return before ? payload + text : text + payload;
            var match = action.Regex ? new Regex(action.Anchor).Match(text) : null;
            // at is -1 when the anchor is not found by either method.
            int at = match != null ? (match.Success ? match.Index : -1) : text.IndexOf(action.Anchor, StringComparison.Ordinal);
            if (at < 0) throw new Failure("anchor \"" + action.Anchor + "\" is not in the file");
            int length = match != null ? match.Length : action.Anchor.Length;
            // Example: text "ab", Anchor "a", payload "X": after gives "aXb", before gives "Xab".
            int insert = before ? at : at + length;
            return text.Substring(0, insert) + payload + text.Substring(insert);
        }

        private static List<string> Lines(string text)
        {
            // CRLF is folded to LF before splitting. A trailing line end leaves an empty last
            // item, so joining puts that line end back.
            return text.Replace("\r\n", "\n").Split('\n').ToList();
        }

        /// <summary>Removes the first line holding Match, or every one when All.</summary>
        private static string DeleteLines(string text, CatalogAction action, string eol)
        {
            // Lines are joined with the one line end detected, so a file mixing CRLF and LF comes
            // out with CRLF throughout, even when nothing matched.
            var lines = Lines(text);
            for (int i = 0; i < lines.Count; i++)
            {
                if (!Found(lines[i], action.Match, action.Regex)) continue;
                // The i-- rechecks the line that moved into this slot.
                lines.RemoveAt(i--);
                if (!action.All) break;
            }

            return string.Join(eol, lines);
        }

        /// <summary>Removes the lines from the one holding From through the next one holding To (every such range when All).</summary>
        private static string DeleteRange(string text, CatalogAction action, string eol)
        {
            var lines = Lines(text);
            for (int i = 0; i < lines.Count; i++)
            {
                if (!Found(lines[i], action.From, action.Regex)) continue;
                // The search for To starts on the From line itself, so a line holding both is a
                // one-line range.
                int end = i;
                while (end < lines.Count && !Found(lines[end], action.To, action.Regex)) end++;
                // Example: lines "a", "[s", "x", "s]", "b" with From "[s" and To "s]" leave "a",
                // "b".
                if (end == lines.Count) throw new Failure("\"" + action.To + "\" does not follow \"" + action.From + "\"");
                lines.RemoveRange(i, end - i + 1);
                // The next search for From starts where the removed range was.
                i--;
                if (!action.All) break;
            }

            return string.Join(eol, lines);
        }

        private static string Xml(string text, Action<XDocument> change)
        {
            // Whitespace is kept so untouched parts keep their layout. XDocument.ToString leaves
            // out the declaration, which is why it is added back in front.
            var doc = XDocument.Parse(text, LoadOptions.PreserveWhitespace);
            change(doc);
            // The parser turns every line end into \n; the file's own line end is put back.
            return ((doc.Declaration?.ToString() ?? string.Empty) + doc.ToString(SaveOptions.DisableFormatting))
                .Replace("\n", text.Contains("\r\n") ? "\r\n" : "\n");
        }

        /// <summary>Select (XPath) picks elements or attributes (every one when All); Value becomes their text, or with Inner=false replaces the element.</summary>
        private static void XPathSet(XDocument doc, CatalogAction action, string payload)
        {
            // Select must yield a node set. Nodes other than elements and attributes, such as
            // text, pass the cast but match none of the branches below.
            var nodes = ((IEnumerable)doc.XPathEvaluate(action.Select)).Cast<XObject>().ToList();
            if (nodes.Count == 0) throw new Failure("\"" + action.Select + "\" selects nothing");
            foreach (var node in action.All ? nodes : nodes.Take(1))
            {
                // Setting an element's Value replaces all its children with one text node.
                // Inner=false needs a payload that parses as a single element.
                if (node is XAttribute attribute) attribute.Value = payload;
                else if (node is XElement element && action.Inner) element.Value = payload;
                else if (node is XElement outer) outer.ReplaceWith(XElement.Parse(payload));
            }
        }

        /// <summary>Path: elements below the root, '/' between them, made where missing; Value becomes the last one's text.</summary>
        private static void XmlSet(XDocument doc, CatalogAction action, string payload)
        {
            // The walk starts at doc.Root, so Path names elements below the root; an empty Path
            // sets the root's own text.
            var element = doc.Root;
            foreach (string name in action.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first child of each name is followed; a missing one is appended at the
                // end of its parent.
                var child = element.Element(name);
                if (child == null) element.Add(child = new XElement(name));
                element = child;
            }

            // Value replaces any children of the last element with text.
            element.Value = payload;
        }

        /// <summary>Select: member names, '.' between them, made where missing; Value is JSON (or a plain string).</summary>
        private static string JsonSet(string text, CatalogAction action, string payload)
        {
            // The JSON is read into the XML form of JsonReaderWriterFactory: values carry a type
            // attribute, members are child elements, and members whose names are not valid XML
            // names keep the name in an item attribute.
            var root = JsonElement(text);
            var node = root;
            foreach (string name in action.Select.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A member is matched by element name or by its item attribute; a missing one is
                // added as a new element of that name. Example: Select "graphics.fps" walks root,
                // then graphics, then fps.
                var child = node.Elements().FirstOrDefault(e => e.Name.LocalName == name || (string)e.Attribute("item") == name);
                if (child == null) node.Add(child = new XElement(name));
                node = child;
            }

            XElement value;
            // A payload that is not JSON makes the reader throw XmlException and is stored as a
            // JSON string: Value high becomes "high", while Value 60 stays the number 60.
            try { value = JsonElement(payload); }
            catch (XmlException) { value = new XElement("root", new XAttribute("type", "string"), payload); }
            // The target keeps its item attribute and takes the type attribute and content of the
            // new value.
            node.ReplaceAttributes(node.Attributes("item").Concat(value.Attributes()).ToList());
            node.ReplaceNodes(value.Nodes());

            using (var output = new MemoryStream())
            {
                // The writer does not take ownership of the stream, so ToArray still works. The
                // whole tree is written back without indentation, as UTF-8 without a byte order
                // mark.
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(output, new UTF8Encoding(false), false))
                    root.WriteTo(writer);
                return new UTF8Encoding(false).GetString(output.ToArray());
            }
        }

        private static XElement JsonElement(string json)
        {
            // The text is encoded as UTF-8 for the reader; the Max quotas lift the reader's size
            // limits.
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(new UTF8Encoding(false).GetBytes(json), XmlDictionaryReaderQuotas.Max))
                return XElement.Load(reader);
        }

        /// <summary>Path names the sprite in the atlas's xml (beside the atlas); Image is the picture in the catalog folder.</summary>
        private static byte[] Sprite(CatalogData catalog, string clientPath, string version, string rel, CatalogAction action, byte[] data)
        {
            // The coordinates file shares the atlas's name with an .xml extension; for example
            // atlas.png uses atlas.xml.
            string xml = Path.ChangeExtension(rel, ".xml");
            string modsXml = Path.Combine(clientPath, xml);
            // The game's copy sits at the same path below res in the version folder. The +1 drops
            // the separator after the mods root, so rel must lie under Brand.ResModsRoot(version).
            string gameXml = Path.Combine(clientPath, Brand.BinDirName, version, "res", xml.Substring(Brand.ResModsRoot(version).Length + 1));
            // The mods folder's xml wins over the game's when both exist.
            var sprites = AtlasImage.ReadCoordinates(File.ReadAllBytes(File.Exists(modsXml) ? modsXml : gameXml));
            if (!sprites.TryGetValue(action.Path, out var sprite)) throw new Failure("the atlas has no sprite \"" + action.Path + "\"");
            var atlas = AtlasImage.Load(data);
            // A null mirror path means Image resolves outside the local cache; that is a failure,
            // not a download.
            string image = CatalogService.MirrorPathOrNull(catalog.LocalCacheDirectory, action.Image)
                           ?? throw new Failure("the picture lies outside the catalog folder: " + action.Image);
            // Fetched from the catalog Source only when the local copy is missing.
            if (!File.Exists(image) && !string.IsNullOrEmpty(catalog.Source))
                CatalogService.EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, action.Image);
            var pixels = AtlasImage.LoadSprite(File.ReadAllBytes(image), out int width, out int height);
            atlas.Replace(sprite, pixels, width, height);
            // The result is always PNG bytes.
            return atlas.ToPng();
        }

        /// <summary>
        /// The one changed stretch between two texts: Was and Now, with up to 64 characters of the text before it
        /// (Anchor) and after it (Match), so the undo finds it again. Null when nothing changed.
        /// </summary>
        private static ClientRestore Difference(string was, string now)
        {
            if (was == now) return null;
            // start becomes the length of the common prefix.
            int start = 0;
            while (start < was.Length && start < now.Length && was[start] == now[start]) start++;
            // end becomes the length of the common suffix, bounded so it never overlaps the prefix
            // in either text. Example: "abcXdef" to "abcYYdef" gives start 3 and end 3, so Anchor
            // "abc", Was "X", Now "YY", Match "def".
            int end = 0;
            while (end < was.Length - start && end < now.Length - start && was[was.Length - 1 - end] == now[now.Length - 1 - end]) end++;
            // Context on both sides lets UndoOne tell this change apart from the same Now text
            // elsewhere in the file.
            int before = Math.Min(64, start);
            return new ClientRestore
            {
                Anchor = was.Substring(start - before, before),
                Was = was.Substring(start, was.Length - start - end),
                Now = now.Substring(start, now.Length - start - end),
                Match = was.Substring(was.Length - end, Math.Min(64, end))
            };
        }

        /// <summary>
        /// Finds the first ordinal occurrence of Anchor+Now+Match and swaps Now for Was there.
        /// Returns false, with text unchanged, when that stretch is no longer present; null parts
        /// count as empty.
        /// </summary>
        private static bool UndoOne(ref string text, ClientRestore restore)
        {
            string now = (restore.Anchor ?? string.Empty) + (restore.Now ?? string.Empty) + (restore.Match ?? string.Empty);
            int at = text.IndexOf(now, StringComparison.Ordinal);
            if (at < 0) return false;
            text = text.Substring(0, at) + (restore.Anchor ?? string.Empty) + (restore.Was ?? string.Empty) + (restore.Match ?? string.Empty)
                   + text.Substring(at + now.Length);
            return true;
        }

        private static bool HasBom(byte[] data)
        {
            // Only the UTF-8 byte order mark is recognised; null or shorter arrays have none.
            return data != null && data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
        }

        private static string Decode(byte[] data)
        {
            // Without a byte order mark, the bytes are still read as UTF-8.
            return HasBom(data) ? Encoding.UTF8.GetString(data, 3, data.Length - 3) : Encoding.UTF8.GetString(data);
        }

        private static byte[] Encode(string text, bool bom)
        {
            // Encoded without a mark first; the three mark bytes are put in front only when asked,
            // so the mark is never doubled.
            var bytes = new UTF8Encoding(false).GetBytes(text ?? string.Empty);
            return bom ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(bytes).ToArray() : bytes;
        }

        /// <summary>Temp file, then replace, as ConfigurationService saves.</summary>
        private static void WriteAtomic(string path, byte[] data)
        {
            // The parent folder is created first, for files created from the game's copy.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file sits beside the target, so the swap stays within one folder.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            // File.Replace swaps the new content over an existing file, with no backup kept; when
            // there is no target yet, the temp file is just renamed.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
