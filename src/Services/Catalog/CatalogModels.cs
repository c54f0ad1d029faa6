/*
 * Defines the in-memory catalog tree and the rules for choosing what a mod installs. Categories
 * hold groups, groups hold mods, and mods hold packages, actions, localized texts and child mods.
 * CatalogData also carries top-level implicit packages, implicit actions and conflict rules. For
 * one install, Matches filters a mod's listed packages by the current language and the selected
 * ids, and EffectivePackages then keeps only the first matching package of each choice. The
 * fingerprint methods flatten a mod's packages and its actions into strings that include every
 * field. PickLoc chooses display text for a language, with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calvomex.ModManager.Services.Catalog
{
    /// <summary>
    /// Name and description for one language code; lists of these are resolved by
    /// CatalogData.PickLoc.
    /// </summary>
    public class CatalogLoc
    {
        public string Lang { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class CatalogPackage
    {
        public string File { get; set; }
        public int SizeKb { get; set; }
        public string UnpackTo { get; set; }

        /// <summary>
        /// Selectable package choices are radio-like: packages sharing the same choice id represent
        /// mutually exclusive container choices. Only matching entries are installed/unpacked.
        /// </summary>
        public string Choice { get; set; }

        /// <summary>
        /// Conditions for this package. ALL of Requires must be selected, ALL of Excludes must
        /// not, and each RequiresAny group needs at least one selected - so a plain AND-list, an
        /// exclusion, and an OR between alternative upstream packages can all be expressed.
        /// </summary>
        public List<string> Requires { get; } = new List<string>();

        public List<string> Excludes { get; } = new List<string>();

        /// <summary>
        /// Each inner list is one OR-group. An empty inner list can never be satisfied, because Any
        /// on it returns false, so it fails Matches whenever selectedIds is non-null.
        /// </summary>
        public List<List<string>> RequiresAny { get; } = new List<List<string>>();

        /// <summary>
        /// True when any condition list is non-empty, meaning inclusion depends on the selection
        /// and not only on the language.
        /// </summary>
        public bool IsConditional
        {
            get { return Requires.Count > 0 || Excludes.Count > 0 || RequiresAny.Count > 0; }
        }

        /// <summary>
        /// False when the package depends on other selections to be installed.
        /// </summary>
        public bool ShipsOnItsOwn
        {
            // Excludes does not count here: a package with only exclusions still ships on its own,
            // while one with any Requires or RequiresAny entry does not.
            get { return Requires.Count == 0 && RequiresAny.Count == 0; }
        }

        public string Language { get; set; }

        /// <summary>
        /// The language check comes first, so a package for another language is dropped even when
        /// selectedIds is null; a null set then skips every selection condition. Membership uses
        /// the set's own comparer. Example: Requires [a], Excludes [b], RequiresAny [[c,d]] with
        /// selected {a,d} matches, but adding b to the selection makes it fail.
        /// </summary>
        public bool Matches(ISet<string> selectedIds)
        {
            if (!MatchesLanguage()) { return false; }
            if (selectedIds == null) { return true; }
            return Requires.All(selectedIds.Contains)
                && Excludes.All(id => !selectedIds.Contains(id))
                && RequiresAny.All(group => group.Any(selectedIds.Contains));
        }

        /// <summary>
        /// A null or empty Language matches every UI language; otherwise it must equal, ignoring
        /// case, the short code LocalizationService gives for its current code.
        /// </summary>
        public bool MatchesLanguage()
        {
            return string.IsNullOrEmpty(Language)
                || Language.Equals(LocalizationService.ShortCodeFor(LocalizationService.CurrentCode), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A file operation applied by the catalog during install.
    /// </summary>
    public class CatalogAction
    {
        /// <summary>
        /// Order given to actions that set none; BaseOrder uses -1 as its own default instead.
        /// </summary>
        public const int DefaultOrder = 100;

        /// <summary>
        /// Type names treated as patches, compared ignoring case; IsPatch and TargetKey depend on
        /// this set.
        /// </summary>
        private static readonly HashSet<string> PatchTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ReplaceText", "InsertFragment", "XPathSet", "DeleteLine", "DeleteRange", "ApplyDiff", "JsonSet"
        };

        public string Type { get; set; }
        public string Target { get; set; }
        public string Path { get; set; }
        public string Value { get; set; }
        public string Scope { get; set; }
        public string Expect { get; set; }
        public string ExpectFiles { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Plain id lists with no evaluation here; they enter Fingerprint joined with '|'.
        /// </summary>
        public List<string> RequiresAny { get; } = new List<string>();

        public List<string> ExcludesAny { get; } = new List<string>();

        public int Order { get; set; } = CatalogAction.DefaultOrder;

        // Patch options
        public string Eol { get; set; }
        public bool Regex { get; set; }
        public string Match { get; set; }
        public string Anchor { get; set; }
        public string Where { get; set; }
        public string Text { get; set; }
        public string Select { get; set; }
        public string If { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public bool All { get; set; }
        /// <summary>
        /// Defaults to true, unlike the other flags, and is written as '1' or '0' in Fingerprint.
        /// </summary>
        public bool Inner { get; set; } = true;

        public string Diff { get; set; }
        public string Image { get; set; }
        public string Base { get; set; }
        public string BaseFrom { get; set; }
        public int BaseOrder { get; set; } = -1;
        public List<string> AttributeNames { get; } = new List<string>();

        /// <summary>
        /// A null Type is never a patch; otherwise the Type is looked up in PatchTypes, ignoring
        /// case.
        /// </summary>
        public bool IsPatch()
        {
            return Type != null && PatchTypes.Contains(Type);
        }

        /// <summary>
        /// Joins every option in a fixed order with '&gt;'. Nulls become empty strings, numbers use
        /// the invariant culture and flags become '1' or '0', so equal settings give the same
        /// string on any machine culture. Reordering or adding fields changes every fingerprint
        /// built from it.
        /// </summary>
        public string Fingerprint()
        {
            return string.Join(">",
                Type ?? string.Empty,
                Target ?? string.Empty,
                Path ?? string.Empty,
                Value ?? string.Empty,
                Scope ?? string.Empty,
                Expect ?? string.Empty,
                ExpectFiles ?? string.Empty,
                Reason ?? string.Empty,
                Order.ToString(CultureInfo.InvariantCulture),
                Eol ?? string.Empty,
                Regex ? "1" : "0",
                Match ?? string.Empty,
                Anchor ?? string.Empty,
                Where ?? string.Empty,
                Text ?? string.Empty,
                Select ?? string.Empty,
                If ?? string.Empty,
                From ?? string.Empty,
                To ?? string.Empty,
                Inner ? "1" : "0",
                All ? "1" : "0",
                Diff ?? string.Empty,
                Base ?? string.Empty,
                BaseFrom ?? string.Empty,
                BaseOrder.ToString(CultureInfo.InvariantCulture),
                Image ?? string.Empty,
                string.Join("|", RequiresAny),
                string.Join("|", ExcludesAny));
        }

        /// <summary>
        /// Key of what the action changes. Patches are keyed by scope (Mods when none is given)
        /// and their normalized target.
        /// </summary>
        public string TargetKey()
        {
            string type = Type ?? string.Empty;
            string target = Target ?? string.Empty;
            if (IsPatch())
            {
                // Example: a ReplaceText action with no Scope and Target 'Data\Foo.XML' gives
                // 'Patch>Mods>data/foo.xml', so patches differing only in slash direction or case
                // share a key.
                return "Patch>" + (string.IsNullOrEmpty(Scope) ? "Mods" : Scope) + ">" + target.Replace('\\', '/').ToLowerInvariant();
            }

            // XmlSet on EngineConfig is keyed without Path, so all such actions share one key
            // whatever path they set.
            if (string.Equals(type, "XmlSet", StringComparison.OrdinalIgnoreCase)
                && string.Equals(target, "EngineConfig", StringComparison.OrdinalIgnoreCase))
            {
                return type + ">" + target;
            }

            // Other actions keep type and target as written, with no case or slash normalization,
            // and append Path. Example: XmlSet, Target Foo, Path a/b gives 'XmlSet>Foo>a/b'.
            return type + ">" + target + ">" + (Path ?? string.Empty);
        }
    }

    /// <summary>
    /// One selectable mod entry. It can have a single File, a list of Packages, or both, plus
    /// install Actions, display data and nested Children.
    /// </summary>
    public class CatalogMod
    {
        public string Id { get; set; }
        public string Legacy { get; set; }
        public string Author { get; set; }
        public int SizeKb { get; set; }
        public string File { get; set; }
        public List<string> Previews { get; } = new List<string>();
        public string Preview { get; set; }
        public string AuthorUrl { get; set; }
        public string UnpackTo { get; set; }
        public bool RequireRadio { get; set; }
        public bool SelectionContainer { get; set; }
        public List<CatalogPackage> Packages { get; } = new List<CatalogPackage>();
        public bool AffectsPackages { get; set; }
        public List<CatalogAction> Actions { get; } = new List<CatalogAction>();
        public string VersionFile { get; set; } = string.Empty;
        public List<string> KeepExisting { get; } = new List<string>();
        public string Movie { get; set; }
        public string Audio { get; set; }
        public string DisabledReason { get; set; }
        public string DisabledReasonPl { get; set; }
        public bool Enabled { get; set; } = true;
        public bool New { get; set; }
        public bool? Radio { get; set; }
        /// <summary>
        /// Defaults to the largest int.
        /// </summary>
        public int InstallOrder { get; set; } = int.MaxValue;
        public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
        public List<CatalogMod> Children { get; } = new List<CatalogMod>();

        /// <summary>
        /// When File is set, it is wrapped in a new package with no conditions and yielded ahead of
        /// Packages; a fresh wrapper is built on each enumeration.
        /// </summary>
        public IEnumerable<CatalogPackage> AllPackages()
        {
            if (!string.IsNullOrEmpty(File))
            {
                yield return new CatalogPackage { File = File, SizeKb = SizeKb, UnpackTo = UnpackTo };
            }

            foreach (CatalogPackage package in Packages)
            {
                yield return package;
            }
        }

        /// <summary>
        /// Like AllPackages but filtered. The File wrapper is yielded without any check, listed
        /// packages must pass Matches, and for each Choice id only the first matching package in
        /// list order is kept. Example: A (choice x), B (choice x) and C (no choice), all matching,
        /// yield A and C after any File wrapper.
        /// </summary>
        public IEnumerable<CatalogPackage> EffectivePackages(ISet<string> selectedIds)
        {
            if (!string.IsNullOrEmpty(File))
            {
                yield return new CatalogPackage { File = File, SizeKb = SizeKb, UnpackTo = UnpackTo };
            }

            var resolvedChoices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CatalogPackage package in Packages)
            {
                if (!package.Matches(selectedIds))
                {
                    continue;
                }

                // Add returns false when an earlier package already took this choice, ignoring
                // case, so later alternatives are skipped.
                if (!string.IsNullOrEmpty(package.Choice) && !resolvedChoices.Add(package.Choice))
                {
                    continue;
                }

                yield return package;
            }
        }

        /// <summary>
        /// Returns the distinct choice ids, compared ignoring case with the first spelling kept,
        /// for which no package with that id matches the selection. The result is evaluated lazily,
        /// so it reflects Packages and selectedIds at enumeration time.
        /// </summary>
        public IEnumerable<string> MissingPackageChoices(ISet<string> selectedIds)
        {
            return Packages
                .Where(package => !string.IsNullOrEmpty(package.Choice))
                .Select(package => package.Choice)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(choice => !Packages.Any(package => string.Equals(package.Choice, choice, StringComparison.OrdinalIgnoreCase) && package.Matches(selectedIds)));
        }

        /// <summary>
        /// File and UnpackTo joined by '&gt;', with nulls as empty.
        /// </summary>
        private static string PackageReference(CatalogPackage package)
        {
            return (package.File ?? string.Empty) + ">" + (package.UnpackTo ?? string.Empty);
        }

        /// <summary>
        /// Key over every package regardless of selection. A mod with only File returns the bare
        /// file name. Once any Packages exist, each entry, including the File wrapper, becomes
        /// 'file&gt;unpackTo' joined with '|'. Example: File a.7z with UnpackTo u plus package b.7z
        /// gives 'a.7z&gt;u|b.7z&gt;'.
        /// </summary>
        public string AllPackageKey()
        {
            var packages = AllPackages().ToList();
            if (packages.Count == 1 && Packages.Count == 0)
            {
                return File ?? string.Empty;
            }

            return string.Join("|", packages.Select(PackageReference));
        }

        /// <summary>
        /// Selection-dependent counterpart of AllPackageKey: without Packages it is File or empty,
        /// otherwise the references from EffectivePackages joined with '|'.
        /// </summary>
        public string PackageFingerprint(ISet<string> selectedIds)
        {
            if (Packages.Count == 0)
            {
                return File ?? string.Empty;
            }

            return string.Join("|", EffectivePackages(selectedIds).Select(PackageReference));
        }

        /// <summary>
        /// The package part and the action part are joined with '#'. The action part is 'actions:'
        /// followed by each action's Fingerprint joined with '|' in list order, so reordering
        /// actions changes the result. With no packages, only the action part remains.
        /// </summary>
        public string InstallFingerprint(ISet<string> selectedIds)
        {
            string packages = PackageFingerprint(selectedIds);
            if (Actions.Count == 0)
            {
                return packages;
            }

            string actions = "actions:" + string.Join("|", Actions.Select(action => action.Fingerprint()));
            return string.IsNullOrEmpty(packages) ? actions : packages + "#" + actions;
        }
    }

    public class CatalogGroup
    {
        public string Id { get; set; }
        public bool Exclusive { get; set; }
        public bool Enabled { get; set; } = true;
        public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
        public List<CatalogMod> Mods { get; } = new List<CatalogMod>();
    }

    public class CatalogCategory
    {
        public string Id { get; set; }
        public string Icon { get; set; }
        public bool DesktopShortcut { get; set; }
        public bool Enabled { get; set; } = true;
        public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
        public List<CatalogGroup> Groups { get; } = new List<CatalogGroup>();
    }

    public class CatalogConflictRule
    {
        public string When { get; set; }
        public string Drop { get; set; }
        public string Source { get; set; }
        public string Note { get; set; }
        public ExprNode Condition { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class CatalogUpdateEntry
    {
        public string Date { get; set; }
        public string Title { get; set; }
        public List<string> Items { get; } = new List<string>();
    }

    public class CatalogData
    {
        public string ContentVersion { get; set; }
        public string Source { get; set; }
        public string SetupUrl { get; set; }
        public string SetupSha256 { get; set; }
        public string AppVersion { get; set; }
        public string MessageId { get; set; }
        public string LocalCacheDirectory { get; set; }
        /// <summary>
        /// Message keys are compared ignoring case.
        /// </summary>
        public Dictionary<string, string> MessageTexts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string GameVersion { get; set; }
        public List<string> AvailableVersions { get; } = new List<string>();
        public bool IsDraft { get; set; }
        public bool Offline { get; set; }
        public List<CatalogCategory> Categories { get; } = new List<CatalogCategory>();
        public List<CatalogUpdateEntry> Updates { get; } = new List<CatalogUpdateEntry>();
        public List<CatalogPackage> Implicit { get; } = new List<CatalogPackage>();
        public List<CatalogAction> ImplicitActions { get; } = new List<CatalogAction>();
        public List<CatalogConflictRule> Conflicts { get; } = new List<CatalogConflictRule>();

        /// <summary>
        /// A null or empty list gives null. Otherwise it picks the entry whose Lang equals lang
        /// ignoring case, then en-US, then the first entry. Example: [pl-PL, en-US] asked for de-DE
        /// returns the en-US entry.
        /// </summary>
        public static CatalogLoc PickLoc(List<CatalogLoc> locs, string lang)
        {
            if (locs == null || locs.Count == 0) { return null; }

            CatalogLoc exact = locs.FirstOrDefault(l => string.Equals(l.Lang, lang, StringComparison.OrdinalIgnoreCase));
            return exact ?? locs.FirstOrDefault(l => string.Equals(l.Lang, "en-US", StringComparison.OrdinalIgnoreCase)) ?? locs[0];
        }
    }
}
