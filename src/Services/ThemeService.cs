/*
 * Switches the app between the dark and light palettes. Apply records the palette and resolves one
 * accent color, either the chosen palette color or the Windows accent pulled into a readable
 * brightness band. It gets WPF-UI's accent resources for that color and theme, which are captured
 * once per pair and then cached. It copies them into a new ResourceDictionary, adds text, accent,
 * menu and message bar colors, and publishes it as the last merged dictionary. Then it applies the
 * WPF-UI theme and raises Applied. Set AccentChoice before calling Apply, or the new accent has no
 * effect.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Switches the whole interface between the dark and light Fluent palettes and
    /// publishes the accent, text and message bar resources that go with them.
    /// </summary>
    public static class ThemeService
    {
        /// <summary>The selectable accents; "System" follows the Windows accent color.</summary>
        public const string AccentBlue   = "Blue";
        public const string AccentRed    = "Red";
        public const string AccentGreen  = "Green";
        public const string AccentOrange = "Orange";
        public const string AccentSystem = "System";
        public const string DefaultAccent = AccentBlue;

        /// <summary>The selectable accents' colors, keyed by exactly that choice.</summary>
        private static readonly Dictionary<string, string> Palette =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [AccentBlue] = "#2E67C8", [AccentRed] = "#AB4C32",
                [AccentGreen] = "#348838", [AccentOrange] = "#BE7A17"
            };

        /// <summary>Color of one selectable accent; unknown values read as Blue.</summary>
        public static Color ColorOf(string choice)
        {
            // Null or unknown choices fall back to the Blue hex. The lookup ignores case, so "red"
            // gives #AB4C32.
            return (Color)ColorConverter.ConvertFromString(
                choice != null && Palette.TryGetValue(choice, out var hex) ? hex : Palette[AccentBlue]);
        }

        /// <summary>The selection feeding the accent resources.</summary>
        public static string AccentChoice { get; set; } = AccentBlue;

        /// <summary>The accent every tint should use: the user's choice, or the Windows accent kept readable.</summary>
        public static Color AccentColor { get => SourceAccent; }

        /// <summary>
        /// The manual palette color when one is chosen, otherwise the Windows accent
        /// color with its brightness kept in a readable band.
        /// </summary>
        private static Color SourceAccent
        {
            get
            {
                // Any choice other than "System", in any case and including null or an unknown
                // name, goes through ColorOf and so ends up as a palette color.
                if (!AccentSystem.Equals(AccentChoice, StringComparison.OrdinalIgnoreCase))
                    return ColorOf(AccentChoice);
                try
                {
                    return Readable(ApplicationAccentColorManager.GetColorizationColor());
                }
                catch (Exception ex)
                {
                    // If the Windows accent cannot be read, Blue is used so Apply can still build
                    // a full palette.
                    Logger.Error("Cannot read the Windows accent color", ex);
                    return ColorOf(AccentBlue);
                }
            }
        }

        /// <summary>
        /// Keeps a color's luma between 0.18 and 0.62 by scaling all three channels
        /// by the same factor.
        /// </summary>
        private static Color Readable(Color color)
        {
            // Perceived brightness with the 0.299/0.587/0.114 weights, scaled to 0..1.
            double luma = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
            if (luma >= 0.18 && luma <= 0.62)
                return color;
            // Pure black has luma 0 and cannot be scaled, so it is returned unchanged. For
            // (20,20,20), luma is about 0.078 and the factor is 0.18/0.078 ≈ 2.3, giving
            // (46,46,46). For (240,240,240), luma is about 0.94 and the factor ≈ 0.66, giving
            // (158,158,158). Channels that clip at 255 can leave the result under 0.18.
            double factor = luma <= 0 ? 1.0 : (luma < 0.18 ? 0.18 : 0.62) / luma;
            return Color.FromRgb(Clamp(color.R * factor), Clamp(color.G * factor), Clamp(color.B * factor));
        }

        /// <summary>
        /// Rounds to the nearest integer and pins it to the byte range 0..255 before the cast.
        /// </summary>
        private static byte Clamp(double value) => (byte)Math.Max(0, Math.Min(255, Math.Round(value)));

        /// <summary>True while the dark Fluent palette is active.</summary>
        public static bool IsDark { get; private set; } = true;

        /// <summary>Raised after Apply has published the new palette and accent resources.</summary>
        public static event Action Applied;

        /// <summary>Switches the whole app between the dark and light palettes.</summary>
        public static void Apply(bool dark)
        {
            // Set first because ApplyAccentPair reads IsDark to pick the elevated and disabled
            // shades.
            IsDark = dark;
            // Read once so the WPF-UI accent set and the brand tints are built from the same
            // color.
            var accent = SourceAccent;
            var theme = dark ? ApplicationTheme.Dark : ApplicationTheme.Light;
            var accentSet = AccentResources(accent, theme);

            // A fresh pack on every call, so no entry from the previous palette survives. The
            // accent set is copied in first so the later steps overwrite any key they share with
            // it.
            var pack = new ResourceDictionary();
            foreach (var entry in accentSet) pack[entry.Key] = entry.Value;
            ApplyTextTint(pack, dark);
            ApplyAccentPair(pack, accent, accentSet);
            ApplyMessageBars(pack, dark);
            // Published before the WPF-UI theme switch, and Applied fires only after both.
            Publish(pack);

            ApplicationThemeManager.Apply(theme, Wpf.Ui.Controls.WindowBackdropType.None, false);
            Applied?.Invoke();
        }

        /// <summary>
        /// The accent resource set WPF-UI produces for one (color, theme) pair, captured
        /// once per pair and replayed on every reuse.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> AccentSets =
            new Dictionary<string, Dictionary<string, object>>();

        private static Dictionary<string, object> AccentResources(Color accent, ApplicationTheme theme)
        {
            // The key is the invariant color string plus the theme, for example "#FF2E67C8/Dark".
            var key = accent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + theme;
            if (AccentSets.TryGetValue(key, out var cached))
            {
                // On a cache hit WPF-UI is not called again, so only the top-level
                // SystemAccentColor has to be restored.
                KeepTopLevelAccent(cached);
                return cached;
            }

            // Snapshots the application's own entries before and after WPF-UI writes its accent
            // resources. The difference is exactly what that call produced.
            var app = Application.Current.Resources;
            var before = OwnEntries(app);

            ApplicationAccentColorManager.Apply(accent, theme, false);

            var after = OwnEntries(app);
            var captured = new Dictionary<string, object>();
            foreach (var entry in after)
                if (!before.TryGetValue(entry.Key, out var old) || !Object.Equals(old, entry.Value))
                    captured[entry.Key] = entry.Value;
            // Captured even when unchanged, so a cached set can put it back later.
            if (app.Contains("SystemAccentColor"))
                captured["SystemAccentColor"] = app["SystemAccentColor"];
            // Removes the captured keys from the application's own resources, except
            // SystemAccentColor. Own entries take precedence over merged dictionaries and would
            // otherwise hide the pack's copies.
            foreach (var drop in captured.Keys)
                if (drop != "SystemAccentColor")
                    app.Remove(drop);
            // One entry is added per distinct color and theme pair, and nothing is ever removed.
            AccentSets[key] = captured;
            return captured;
        }

        // A cached set's own SystemAccentColor is put back on the application resources.
        private static void KeepTopLevelAccent(Dictionary<string, object> accentSet)
        {
            // Does nothing when the set holds no SystemAccentColor or the application already has
            // an equal value.
            if (!accentSet.TryGetValue("SystemAccentColor", out var stock))
                return;
            var app = Application.Current.Resources;
            if (app.Contains("SystemAccentColor") && Object.Equals(app["SystemAccentColor"], stock))
                return;
            app["SystemAccentColor"] = stock;
        }

        private static Dictionary<string, object> OwnEntries(ResourceDictionary resources)
        {
            var map = new Dictionary<string, object>();
            // Enumerating a ResourceDictionary yields only its own entries, not those of merged
            // dictionaries. Keys that are not strings are skipped.
            foreach (System.Collections.DictionaryEntry entry in resources)
                if (entry.Key is string key)
                    map[key] = entry.Value;
            return map;
        }

        /// <summary>
        /// The pack most recently published, used to find and replace it on the next Apply.
        /// </summary>
        private static ResourceDictionary _overrides;

        private static void Publish(ResourceDictionary pack)
        {
            var merged = Application.Current.Resources.MergedDictionaries;
            // When the previous pack is still last, it is replaced in place. Otherwise it is
            // removed (if present) and the new pack is appended, because the last merged
            // dictionary wins lookups.
            int index = _overrides == null ? -1 : merged.IndexOf(_overrides);
            if (index >= 0 && index == merged.Count - 1)
            {
                merged[index] = pack;
            }
            else
            {
                if (index >= 0) merged.RemoveAt(index);
                merged.Add(pack);
            }
            _overrides = pack;
        }

        private static void ApplyAccentPair(ResourceDictionary pack, Color accent,
            Dictionary<string, object> accentSet)
        {
            // Primary and secondary come from WPF-UI's derived shades, not from the raw accent.
            var primary = ReadAccent(accentSet, "SystemAccentColorPrimary");
            var secondary = ReadAccent(accentSet, "SystemAccentColorSecondary");
            SetColorAndBrush(pack, "CalvomexAccent", primary);
            SetColorAndBrush(pack, "CalvomexAccentHover", secondary);
            SetColorAndBrush(pack, "CalvomexBrand", accent);
            // Lighten at 0.12 turns Blue #2E67C8 into (71,121,206).
            SetColorAndBrush(pack, "CalvomexBrandLight", Lighten(accent, 0.12));

            SetColorAndBrush(pack, "CalvomexElevated", IsDark
                ? Color.FromRgb(45, 45, 45)
                : Color.FromRgb(250, 250, 250));

            SetColorAndBrush(pack, "CalvomexDisabledInk", IsDark
                ? Color.FromRgb(158, 158, 158)
                : Color.FromRgb(193, 193, 193));
            SetColorAndBrush(pack, "CalvomexDisabledFill", IsDark
                ? Color.FromRgb(42, 42, 42)
                : Color.FromRgb(250, 250, 250));

            SetColorAndBrush(pack, "CalvomexMenuDisabledInk", IsDark
                ? Color.FromRgb(110, 110, 110)
                : Color.FromRgb(193, 193, 193));

            // Menu tints use the primary shade, while row hovers below use the raw accent.
            ApplyMenuHighlights(pack, primary);
            SetTintBrush(pack, "CalvomexRowHoverBrush", accent, 0.28);
            SetTintBrush(pack, "CalvomexRowHoverSoftBrush", accent, 0.12);

            ScrollBarAutoHide.Reapply();
        }

        // Background, border and text brushes of the warning and error message bars, per palette.
        private static void ApplyMessageBars(ResourceDictionary pack, bool dark)
        {
            if (dark)
            {
                // Dark bars use deep fills with light ink. The light branch inverts this, with
                // pale fills and dark ink.
                SetBrush(pack, "CalvomexWarnBarBrush", 42, 33, 19);
                SetBrush(pack, "CalvomexWarnBarBorderBrush", 92, 74, 33);
                SetBrush(pack, "CalvomexWarnBarInkBrush", 224, 198, 138);
                SetBrush(pack, "CalvomexErrorBarBrush", 43, 22, 24);
                SetBrush(pack, "CalvomexErrorBarBorderBrush", 94, 44, 48);
                SetBrush(pack, "CalvomexErrorBarInkBrush", 224, 180, 182);
                SetBrush(pack, "CalvomexErrorBarDismissBrush", 168, 121, 123);
            }
            else
            {
                SetBrush(pack, "CalvomexWarnBarBrush", 253, 246, 231);
                SetBrush(pack, "CalvomexWarnBarBorderBrush", 240, 214, 154);
                SetBrush(pack, "CalvomexWarnBarInkBrush", 117, 83, 12);
                SetBrush(pack, "CalvomexErrorBarBrush", 253, 240, 240);
                SetBrush(pack, "CalvomexErrorBarBorderBrush", 240, 196, 198);
                SetBrush(pack, "CalvomexErrorBarInkBrush", 125, 43, 46);
                SetBrush(pack, "CalvomexErrorBarDismissBrush", 163, 119, 122);
            }
        }

        private static void SetBrush(ResourceDictionary pack, string key, byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            // A frozen brush cannot be changed and can be shared across threads and windows.
            brush.Freeze();
            pack[key] = brush;
        }

        // Hover, selected and selected+hover tints of menu entries.
        private static void ApplyMenuHighlights(ResourceDictionary resources, Color accent)
        {
            SetTintBrush(resources, "CalvomexMenuHoverBrush", accent, 0.22);
            SetTintBrush(resources, "CalvomexMenuSelectedBrush", accent, 0.42);
            SetTintBrush(resources, "CalvomexMenuSelectedHoverBrush", accent, 0.55);
        }

        private static Color ReadAccent(Dictionary<string, object> accentSet, string key)
        {
            try
            {
                // Looks in the captured set first, then in application resources, and falls back
                // to AccentColor when neither holds a Color or the read throws.
                if (accentSet.TryGetValue(key, out var captured) && captured is Color fromSet) return fromSet;
                if (Application.Current.Resources[key] is Color fromApp) return fromApp;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to read accent resource " + key, ex);
            }
            return AccentColor;
        }

        // Keys that are removed from the pack for each palette before its text tint is set.
        private static readonly string[] DarkDrops = { "ControlStrokeColorDefault", "ControlStrokeColorDefaultBrush", };
        /// <summary>
        /// These keys are set only by the dark branch, just as DarkDrops lists the key set only by
        /// the light branch.
        /// </summary>
        private static readonly string[] LightDrops =
        {
            "TextFillColorPrimary", "TextFillColorPrimaryBrush",
            "TextFillColorSecondary", "TextFillColorSecondaryBrush",
            "TextOnAccentFillColorDisabled", "TextOnAccentFillColorDisabledBrush",
        };

        /// <summary>
        /// Sets explicit text colors for the dark palette and the control stroke color
        /// for the light palette.
        /// </summary>
        private static void ApplyTextTint(ResourceDictionary pack, bool dark)
        {
            // Removes the keys that belong to the other palette, so values captured from WPF-UI
            // for them do not remain in this pack.
            foreach (var key in dark ? DarkDrops : LightDrops) pack.Remove(key);
            if (dark)
            {
                SetColorAndBrush(pack, "TextFillColorPrimary", Color.FromRgb(225, 224, 217));
                SetColorAndBrush(pack, "TextFillColorSecondary", Color.FromRgb(132, 132, 132));
                SetColorAndBrush(pack, "TextOnAccentFillColorDisabled", Color.FromRgb(158, 158, 158));
                return;
            }

            SetColorAndBrush(pack, "ControlStrokeColorDefault", Color.FromRgb(173, 173, 173));
        }

        /// <summary>
        /// Moves each channel toward 255 by the given fraction. The cast truncates, so 206.6
        /// becomes 206.
        /// </summary>
        private static Color Lighten(Color color, double amount) => Color.FromRgb(
            (byte)(color.R + (255 - color.R) * amount),
            (byte)(color.G + (255 - color.G) * amount),
            (byte)(color.B + (255 - color.B) * amount));

        private static void SetColorAndBrush(ResourceDictionary resources, string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            // Each color is stored under its key and a frozen brush under key + "Brush". The drop
            // lists name both forms.
            resources[key] = color;
            resources[key + "Brush"] = brush;
        }

        private static void SetTintBrush(ResourceDictionary resources, string key, Color color, double opacity)
        {
            // Opacity is set on the brush while the color stays opaque. At 0.28, for example, the
            // tint is 28% opaque.
            var brush = new SolidColorBrush(color) { Opacity = opacity };
            brush.Freeze();
            resources[key] = brush;
        }
    }
}
