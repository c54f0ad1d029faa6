/*
 * Builds and maintains the catalog-facing side of the mods tab. MarkSharedOptions derives which
 * mods act as shared settings from the packages' requires lists, lifts those used from several
 * groups into an extra group per category, and records radio families of them;
 * EnforceSharedOptions later keeps those families in step with their users' ticks.
 * ApplyCatalogLanguage walks the catalog and the built Categories in parallel by position to set
 * names, descriptions, authors and unavailable reasons in the current language, then reopens
 * groups that show no header. BuildPlaceholderCatalog fills the tree with fixed demo entries and
 * spreads preview images from the data directory over them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Xml.Linq;
using System.ComponentModel;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Wpf.Ui.Controls;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>Mods tab: the category/group tree over the mod catalog.</summary>
    public partial class ModsViewModel : ObservableObject
    {
        private enum SelectionSync { Keep, FromManifest, DropRemoved }

        /// <summary>Recognizes the shared-settings mods: a mod whose id appears inside other mods'
        /// requires (and that has no payload or actions of its own) records those users; radio
        /// families of such mods are collected so each family keeps one checked option.</summary>
        private void MarkSharedOptions()
        {
            // Taken once so the user lookup, the marking pass and the lift all see the same rows.
            var all = AllMods().ToList();

            // One lookup of every id that appears inside some mods' requires (id -> catalog users).
            var usersByRequiredId = new Dictionary<string, List<ModItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in all)
            {
                // A row without a catalog model cannot be a user of anything.
                if (mod.CatalogModel == null) continue;

                foreach (var pkg in mod.CatalogModel.Packages)
                {
                    foreach (var req in pkg.Requires)
                    {
                        // Ids are matched case-insensitively, so "Foo" and "foo" share one users
                        // list.
                        if (!usersByRequiredId.TryGetValue(req, out var users))
                        {
                            usersByRequiredId[req] = users = new List<ModItem>();
                        }

                        // A mod is listed once per required id, even when several of its packages
                        // require the same id.
                        if (!users.Contains(mod)) users.Add(mod);
                    }
                }
            }

            foreach (var mod in all)
            {
                // Cleared first so a repeated call starts from scratch and a mod that no longer
                // qualifies loses its users.
                mod.SharedOptionUsers = null;
                // Only a mod with an id and nothing of its own to install standalone or run can be
                // a shared option.
                if (string.IsNullOrEmpty(mod.Id) || mod.HasStandalonePayload || mod.HasActions) continue;

                if (!usersByRequiredId.TryGetValue(mod.Id, out var users)) continue;

                // The mod itself and anything in its own line of ancestry are not counted: a
                // parent requiring its child option, or a child requiring its parent, does not
                // make that mod shared.
                var othersAsUsers = users
                    .Where(user => !ReferenceEquals(user, mod) && !IsAncestorOf(mod, user) && !IsAncestorOf(user, mod))
                    .ToList();
                // Every user was excluded, so the mod stays an ordinary row.
                if (othersAsUsers.Count == 0) continue;

                mod.SharedOptionUsers = othersAsUsers;
                Logger.Info($"Shared option: {mod.Id} used by {othersAsUsers.Count} mod(s)");
            }

            // Must run after SharedOptionUsers is filled, since the lift reads it.
            LiftCrossGroupSharedOptions(all);

            // Radio families of shared options; the first option of each opens the shared settings.
            _sharedOptionFamilies = Categories
                .SelectMany(category => category.Groups)
                .Select(group => group.Mods.Where(mod => mod.IsSharedOption && mod.IsRadio).ToList())
                .Where(family => family.Count > 0)
                .ToList();
            // A family is the shared radio options among one group's top-level rows; lifted
            // options therefore form the family of their category's extra group.
            foreach (var family in _sharedOptionFamilies)
            {
                // Only the first option of each family gets the flag to open the shared settings.
                family[0].OpensSharedOptions = true;
            }
            // Flat list used by EnforceSharedOptions for its early return and its closing
            // notifications.
            _sharedOptions = all.Where(mod => mod.IsSharedOption).ToList();
        }

        /// <summary>Shared settings whose users sit in two or more different groups move out of
        /// their own group into an extra shared group appended to the end of their category.</summary>
        private void LiftCrossGroupSharedOptions(List<ModItem> mods)
        {
            foreach (var category in Categories)
            {
                var lifted = new List<ModItem>();

                // Both loops walk copies, so removing a row from group.Mods inside them does not
                // disturb the enumeration.
                foreach (var group in category.Groups.ToList())
                {
                    foreach (var mod in group.Mods.ToList())
                    {
                        // Only top-level rows that were marked shared are candidates.
                        if (mod.SharedOptionUsers == null) continue;

                        // Counts distinct user groups, case-insensitively, with a missing GroupId
                        // counted as empty: users in "g1" and "g1" give 1 and the option stays;
                        // users in "g1" and "g2" give 2 and it is lifted.
                        var userGroups = new HashSet<string>(mod.SharedOptionUsers.Select(user => user.GroupId ?? string.Empty),
                            StringComparer.OrdinalIgnoreCase);
                        if (userGroups.Count < 2) continue;

                        group.Mods.Remove(mod);
                        lifted.Add(mod);
                    }
                }

                // A category with nothing lifted gets no extra group.
                if (lifted.Count == 0) continue;

                // The empty name keeps ShowHeader false, and the persist id derives from the
                // category key, for example "Cat.Sights" becomes "Cat.Sights__shared".
                var sharedGroup = new ModGroup
                {
                    Name = string.Empty,
                    PersistId = category.NameKey + "__shared",
                    IsExclusive = false
                };
                foreach (var mod in lifted)
                {
                    // Each lifted row is reset to the top level of the new group, with its group
                    // id pointing at it.
                    mod.IsLiftedSharedOption = true;
                    mod.Parent = null;
                    mod.Depth = 0;
                    mod.GroupId = sharedGroup.PersistId;
                    // The group has no name of its own, so its rows are labelled with the
                    // category's display name.
                    mod.GroupName = category.DisplayName;
                    sharedGroup.Mods.Add(mod);
                }

                // Appended after the category's existing groups.
                category.Groups.Add(sharedGroup);
                Logger.Info($"Shared settings lifted out of their group: " +
                            $"{string.Join(", ", lifted.Select(m => m.Id))} -> {category.NameKey}");
            }
        }

        /// <summary>Keeps every shared-options family coherent: a family with a live option and
        /// nothing checked gets its first available option checked; a family with no live option
        /// reverts all its options to off.</summary>
        private void EnforceSharedOptions()
        {
            // Any call made while the loop below is running returns at once, so ticks set here
            // cannot start a nested pass; with no shared options there is nothing to do.
            if (_enforcingSharedOptions || _sharedOptions.Count == 0) return;

            _enforcingSharedOptions = true;
            try
            {
                // Families are independent: a family without a live option reverts on its own.
                foreach (var family in _sharedOptionFamilies)
                {
                    // No option in the family is live, so every ticked option in it is unticked.
                    if (!family.Any(option => option.IsSharedOptionLive))
                    {
                        foreach (var option in family)
                        {
                            if (option.IsChecked) option.IsChecked = false;
                        }
                        continue;
                    }

                    // A family with any ticked option is left as it is.
                    if (family.Any(option => option.IsChecked)) continue;

                    // The first available option is ticked; a family with every option unavailable
                    // stays empty.
                    var first = family.FirstOrDefault(option => !option.IsUnavailable);
                    if (first != null) first.IsChecked = true;
                }
            }
            finally
            {
                // Resets the guard even if a setter throws, so later calls are not blocked.
                _enforcingSharedOptions = false;
            }

            // Live state and WillInstall depend on the users' ticks, so every shared option
            // re-raises them after the pass.
            foreach (var mod in _sharedOptions)
            {
                mod.NotifySharedOptionState();
            }
        }

        /// <summary>
        /// Starts at the mod's parent, so a row is never its own ancestor.
        /// </summary>
        private static bool IsAncestorOf(ModItem ancestor, ModItem mod)
        {
            for (var parent = mod.Parent; parent != null; parent = parent.Parent)
            {
                if (ReferenceEquals(parent, ancestor)) return true;
            }
            return false;
        }

        private void ApplyCatalogLanguage()
        {
            string lang = LocalizationService.CurrentCode;
            // Catalog categories and built categories are paired by position, stopping at the
            // shorter list, so both must be in the same order.
            for (int i = 0; i < _catalog.Categories.Count && i < Categories.Count; i++)
            {
                CatalogCategory catalogCategory = _catalog.Categories[i];
                CategoryItem category = Categories[i];
                // Falls back to the catalog id when no name exists for the language.
                category.DisplayNameOverride = CatalogData.PickLoc(catalogCategory.Locs, lang)?.Name ?? catalogCategory.Id;

                // With several groups a nameless group falls back to the category title;
                // a single nameless group stays without a name of its own.
                bool forceHeader = catalogCategory.Groups.Count > 1;

                for (int j = 0; j < catalogCategory.Groups.Count && j < category.Groups.Count; j++)
                {
                    CatalogGroup catalogGroup = catalogCategory.Groups[j];
                    ModGroup group = category.Groups[j];
                    // A blank name becomes the category title when the category has several
                    // groups; a single nameless group gets null, so its header stays hidden.
                    string? groupName = CatalogData.PickLoc(catalogGroup.Locs, lang)?.Name;
                    if (string.IsNullOrWhiteSpace(groupName))
                        groupName = forceHeader ? category.DisplayName : null;
                    group.Name = groupName;
                    // Label for the rows: a single nameless group still labels them with the
                    // category's display name.
                    string groupLabel = groupName ?? category.DisplayName;

                    // Map each catalog mod onto the category's top-level ModItem with the same id
                    // and apply its translation; children follow in ApplyModLanguage.
                    var mods = category.Groups.SelectMany(g => g.Mods)
                        .Where(item => !string.IsNullOrEmpty(item.Id))
                        .GroupBy(item => item.Id!, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                    // The lookup covers the top-level rows of every group in the category, first
                    // row per id, case-insensitive, so a catalog mod still finds its row after it
                    // was moved to another group such as the lifted shared group; catalog mods
                    // without an id or a row are skipped.
                    foreach (CatalogMod catalogMod in catalogGroup.Mods)
                    {
                        if (catalogMod.Id != null && mods.TryGetValue(catalogMod.Id, out ModItem? item))
                            ApplyModLanguage(catalogMod, item, groupLabel, lang);
                    }
                }
            }

            // Runs after the names are set, so ShowHeader reflects the final header state.
            ReopenHeaderlessGroups();
        }

        /// <summary>Older builds persisted groups with no visible header as collapsed, leaving a
        /// category that renders as empty - reopen them and drop their collapsed state.</summary>
        private void ReopenHeaderlessGroups()
        {
            // Set of group keys stored as collapsed in the configuration.
            var collapsed = _configuration.Config.CollapsedGroups;
            int reopened = 0;
            foreach (var group in Categories.SelectMany(c => c.Groups).Where(g => !g.ShowHeader))
            {
                // The key is the persist id, else the name; a group with neither is only reopened,
                // with nothing removed.
                string? key = group.PersistId ?? group.Name;
                if (key != null && collapsed.Remove(key)) reopened++;
                // InitializeExpansion reopens without raising ExpansionChanged.
                if (!group.IsExpanded) group.InitializeExpansion(true);
            }

            // The configuration is saved only when a stored key was actually removed.
            if (reopened == 0) return;

            _configuration.Save();
            Logger.Info($"Reopened {reopened} group(s) with no header that an older build had collapsed");
        }

        private static void ApplyModLanguage(CatalogMod catalogMod, ModItem mod, string groupName, string lang)
        {
            CatalogLoc? loc = CatalogData.PickLoc(catalogMod.Locs, lang);
            // Without a translated name the catalog id is shown.
            mod.Name = loc?.Name ?? catalogMod.Id;
            mod.GroupName = groupName;
            // The description passes through author extraction, which may also set the row's
            // Author.
            mod.Description = ExtractAuthorFromDescription(loc?.Description ?? string.Empty, mod);

            // Unavailable mods show their reason in the current language.
            if (mod.IsUnavailable)
                mod.UnavailableReason = DisabledReasonFor(catalogMod);

            // Children are paired by position, bounded by the shorter list, and all share the
            // parent's group label.
            for (int i = 0; i < catalogMod.Children.Count && i < mod.Children.Count; i++)
                ApplyModLanguage(catalogMod.Children[i], mod.Children[i], groupName, lang);
        }

        private static string? DisabledReasonFor(CatalogMod? catalogMod)
        {
            if (catalogMod == null) return null;

            // A language code starting with "pl", such as "pl-PL", uses the dedicated reason when
            // it is not blank; otherwise the general reason is used, and a blank one gives null.
            if ((LocalizationService.CurrentCode?.StartsWith("pl", StringComparison.OrdinalIgnoreCase) ?? false)
                && !string.IsNullOrWhiteSpace(catalogMod.DisabledReasonPl))
                return catalogMod.DisabledReasonPl;

            return string.IsNullOrWhiteSpace(catalogMod.DisabledReason) ? null : catalogMod.DisabledReason;
        }

        private static string ExtractAuthorFromDescription(string description, ModItem mod)
        {
            try
            {
                // For "Nice HUD (by Foo)" the match captures "Foo"; text without a marker is
                // returned untouched.
                var matches = AuthorInDescription.Matches(description);
                if (matches.Count == 0) return description;

                // The last author marker wins; it fills the author line only when the mod
                // has no author of its own.
                if (!mod.HasAuthor) mod.Author = matches[matches.Count - 1].Groups[1].Value.Trim();

                // Every marker is removed from the text, even when the author line was already
                // set.
                return AuthorInDescription.Replace(description, string.Empty).Trim();
            }
            catch (Exception ex)
            {
                Logger.Error("Author extraction from description failed", ex);
                // On failure the description is returned unchanged.
                return description;
            }
        }

        private static string GlyphFromHex(string hex)
        {
            try
            {
                // Parses the hex text as a code unit, for example "41" gives "A"; text that is not
                // valid hex throws and gives "?".
                return ((char)Convert.ToInt32(hex, 16)).ToString();
            }
            catch
            {
                return "?";
            }
        }

        private void BuildPlaceholderCatalog()
        {
            var crosshairs = Category("Cat.Sights", "\uE707");
            Group(crosshairs, "Crosshair extras", false,
                Mod("Demo Crosshair Alpha", "Calvomex", 7, "Placeholder entry - the real catalog arrives with the server data layer.", true),
                Mod("Demo Crosshair Bravo", "Calvomex", 12, "Second placeholder entry."),
                Mod("Lead Indicator Demo", "Demo Author", 9, "Crosshair with an extended lead marker."));
            Group(crosshairs, "Crosshairs", true,
                Mod("Demo Crosshair Charlie", "Calvomex", 4, "Exclusive-choice placeholder: variant 1."),
                Mod("Demo Crosshair Delta", "Calvomex", 5, "Exclusive-choice placeholder: variant 2."),
                Mod("Demo Crosshair Echo", "Demo Author", 6, "Exclusive-choice placeholder: variant 3."),
                Mod("Demo Crosshair Foxtrot", "Demo Author", 5, "Crosshair variant."),
                Mod("Demo Crosshair Golf", "Demo Author", 5, "Crosshair variant."),
                Mod("Demo Crosshair Hotel", "Demo Author", 5, "Crosshair variant."),
                Mod("Demo Crosshair India", "Demo Author", 5, "Crosshair variant."),
                Mod("Demo Crosshair Juliett", "Demo Author", 5, "Crosshair variant."),
                Mod("Demo Crosshair Kilo", "Demo Author", 4, "Crosshair variant."),
                Mod("Demo Crosshair Lima", "Demo Author", 4, "Crosshair variant."),
                Mod("Demo Crosshair Mike", "Demo Author", 4, "Crosshair variant."),
                Mod("Demo Crosshair November", "Demo Author", 4, "Crosshair variant."),
                Mod("Demo Crosshair Oscar", "Demo Author", 6, "Crosshair variant."),
                Mod("Demo Crosshair Papa", "Demo Author", 6, "Crosshair variant."),
                Mod("Demo Crosshair Quebec", "Demo Author", 6, "Crosshair variant."),
                Mod("Demo Crosshair Romeo", "Demo Author", 6, "Crosshair variant."),
                Mod("Demo Crosshair Sierra", "Demo Author", 6, "Crosshair variant."),
                Mod("Demo Crosshair Tango", "Demo Author", 6, "Crosshair variant."),
                Mod("Demo Crosshair Uniform", "Demo Author", 7, "Crosshair variant."));
            Group(crosshairs, "Pitch and bank indicator", true,
                Mod("Pitch And Bank Classic Demo", "Calvomex", 15, "Classic attitude indicator next to the crosshair."),
                Mod("Pitch And Bank Minimal Demo", "Demo Author", 3, "Thin, low-clutter attitude indicator."));

            var garage = Category("Cat.Garage", "\uE80F");
            Group(garage, "Hangar looks", true,
                Mod("Clear Sky Hangar Demo", "Calvomex", 24500, "Replaces the default hangar backdrop."),
                Mod("Winter Hangar Demo", "Demo Author", 31200, "Snowy hangar scene."));
            Group(garage, "Hangar tools", false,
                Mod("LED Carousel Demo", "Demo Author", 88, "Backlit plane carousel with class colors.", true),
                Mod("Carousel Filters Demo", "Calvomex", 41, "Adds tier and nation filters to the carousel."),
                Mod("Repair Cost Info Demo", "Demo Author", 33, "Shows repair and ammo costs after a flight.", false, true),
                Mod("Wide Plane Tree Demo", "Calvomex", 120, "Horizontal research tree with all premiums."));
            Group(garage, "Hangar effects", true,
                Mod("No Hangar Smoke Demo", "Calvomex", 6, "Removes engine smoke in the hangar.", false, true),
                Mod("Clean Hangar Demo", "Demo Author", 18, "Removes decorations and props."));

            var icons = Category("Cat.Icons", "\uE8EC");
            Group(icons, "Plane class icons", true,
                Mod("Class Icons Classic Demo", "Calvomex", 1650, "Classic style class icons."),
                Mod("Class Icons Bold Demo", "Calvomex", 1720, "Bold, high-visibility class icons.", true),
                Mod("Class Icons Colored Demo", "Demo Author", 1810, "Class-colored icon set."));
            Group(icons, "Panel icons", false,
                Mod("Player Panel Icons Demo", "Demo Author", 240, "Compact icons for the player panels."),
                Mod("Damage Log Icons Demo", "Demo Author", 120, "Icon set for the damage log."),
                Mod("Ammo Icons Demo", "Calvomex", 90, "Colored ammo icons with descriptions."));
            Group(icons, "Minimap icons", true,
                Mod("Minimap Classic Demo", "Calvomex", 45, "Classic minimap plane markers."),
                Mod("Minimap Bright Demo", "Demo Author", 52, "High-contrast minimap markers.", false, true));

            var sounds = Category("Cat.Sounds", "\uE767");
            Group(sounds, "Alert sounds", true,
                Mod("Klaxon Alert Demo", "Calvomex", 310, "Loud klaxon for the tailing warning."),
                Mod("Bell Alert Demo", "Demo Author", 280, "Classic bell sound."),
                Mod("Quiet Ping Demo", "Demo Author", 190, "Subtle ping for quiet play."));
            Group(sounds, "Gun sounds", false,
                Mod("Epic Gun Sounds Demo", "Demo Author", 15400, "Beefier cannon and machine gun fire.", true),
                Mod("Historical Engine Sounds Demo", "Demo Author", 22800, "Recorded engine sounds per plane class.", false, true));
            Group(sounds, "Voice-overs", true,
                Mod("Voices EN Demo", "Calvomex", 8400, "English pilot voice pack."),
                Mod("Voices PL Demo", "Calvomex", 8900, "Polish pilot voice pack."),
                Mod("Voices Radio Chatter Demo", "Demo Author", 10100, "Period radio chatter voice pack.", false, true));

            var battleUi = Category("Cat.BattleUI", "\uE7FC");
            Group(battleUi, "Damage log", false,
                Mod("Damage Log Extended Demo", "Calvomex", 210, "Detailed incoming and outgoing damage log.", true),
                Mod("Damage Log Compact Demo", "Demo Author", 95, "Minimal one-line damage log.", false, true),
                Mod("Hit Log Demo", "Demo Author", 130, "Shows your hits with module details."));
            Group(battleUi, "HUD target markers", true,
                Mod("Markers Classic Demo", "Calvomex", 480, "Classic over-plane target markers."),
                Mod("Markers Modern Demo", "Calvomex", 510, "Modern flat markers with HP bars."),
                Mod("Markers Minimal Demo", "Demo Author", 300, "Tiny markers for a clean view.", false, true));
            Group(battleUi, "Flight HUD", false,
                Mod("Altitude Readout Demo", "Demo Author", 25, "Larger altitude and speed readout.", false, true),
                Mod("Attack Direction Demo", "Calvomex", 60, "Arrow pointing at the last attacker."));

            var damagePanel = Category("Cat.DamagePanel", "\uE90F");
            Group(damagePanel, "Damage panels", true,
                Mod("Damage Panel Alpha Demo", "Calvomex", 340, "Detailed panel with module states.", true),
                Mod("Damage Panel Bravo Demo", "Demo Author", 290, "Compact panel with pilot and gunner info."),
                Mod("Damage Panel Classic Demo", "Demo Author", 260, "Vanilla-style panel with timers.", false, true));

            var removals = Category("Cat.Removals", "\uE74D");
            Group(removals, "Visual removals", false,
                Mod("Remove Contrails Demo", "Calvomex", 8, "Removes wingtip contrails.", false, true),
                Mod("Remove Cockpit Frame Demo", "Demo Author", 14, "Strips the cockpit frame in the close view.", false, true),
                Mod("Remove Fog Demo", "Calvomex", 11, "Disables distance fog.", false, true),
                Mod("Remove Damage Decals Demo", "Demo Author", 9, "No impact decals on planes."));

            var other = Category("Cat.Other", "\uE712");
            Group(other, "Camera and effects", false,
                Mod("Free Camera Demo", "Calvomex", 55, "Wider camera limits and no shake."),
                Mod("Tracers And Bullets Demo", "Demo Author", 730, "Recolored tracers and bullet trails."),
                Mod("Contrails Demo", "Calvomex", 12, "Longer, denser wingtip contrails."));
            Group(other, "Textures and tweaks", true,
                Mod("Plane Textures Simple Demo", "Calvomex", 150, "Lighter plane textures for weak machines."),
                Mod("Plane Textures Pro Demo", "Demo Author", 420, "High-detail plane textures.", true));

            // Each badge counts the rows Flatten yields for the category's groups whose IsNew is
            // set.
            foreach (CategoryItem category in Categories)
            {
                category.Badge = category.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Count(m => m.IsNew);
            }

            // Runs after every category is built, so every row can receive a preview.
            AssignDemoPreviews();
        }

        /// <summary>Cycles the demo preview images (under .Cache\Shared) over every mod that
        /// takes a preview.</summary>
        private void AssignDemoPreviews()
        {
            try
            {
                // Previews are read from the .Cache\Shared folder under the data directory.
                string dir = Path.Combine(_configuration.DataDirectory, ".Cache", "Shared");

                // Real self-contained demo previews, embedded into the exe: every
                // demo entry gets an image (the few image-less ones excepted) even on
                // a fresh install with no standalone previews files present.
                ExtractEmbeddedDemoPreviews(dir);

                // If the folder is still absent after extraction, rows keep no preview.
                if (!Directory.Exists(dir)) return;

                // Only .png files directly in the folder are used.
                string[] previews = Directory.GetFiles(dir, "*.png");
                if (previews.Length == 0) return;

                int index = 0;
                // Images are dealt round-robin: with 3 images, successive rows get images 0, 1, 2,
                // 0, 1; rows marked NoPreview are skipped and do not advance the index.
                foreach (ModItem mod in AllMods().Where(m => !m.NoPreview))
                {
                    mod.PreviewPath = previews[index++ % previews.Length];
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged; rows assigned before it keep their previews.
                Logger.Error("Failed to assign demo previews", ex);
            }
        }

        /// <summary>Preset entry paired with its mod count; Display is the label shown in the
        /// combo box (count appended when known).</summary>
        public class PresetEntry
        {
            public PresetEntry(string name, int modCount)
            {
                Name = name;
                // A negative count means unknown and shows the bare name; ("Daily", 12) shows
                // "Daily  (12)" with two spaces.
                Display = modCount < 0 ? name : $"{name}  ({modCount})";
            }

            public string Name { get; }

            public string Display { get; }
        }

        // Time a mod has to be the row under the pointer before it is acknowledged as seen.
        private static readonly TimeSpan NewSeenDwell = TimeSpan.FromSeconds(2.5);

        // Debounce for moving the details panel while hovering through the list.
        private static readonly TimeSpan HoverSettle = TimeSpan.FromMilliseconds(90);

        // Install step marker lines: "[done / total]  Package name".
        private static readonly Regex StepPattern = new(@"^\[(\d+)\s*/\s*(\d+)\]");

        // Author markers in descriptions: "(by name)", "(from name)" or "(author: name)". The
        // match is moved off the description text to a dedicated author line.
        private static readonly Regex AuthorInDescription = new(@"\s*\(\s*(?:by|from|author:?)\s+([^)]+)\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
