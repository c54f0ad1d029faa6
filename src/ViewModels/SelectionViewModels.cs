/*
 * Holds the selection grouped by category, a path-keyed preview image cache and a record of
 * unsaved additions and drops. The cache keeps two case-insensitive static sets: decoded results,
 * including null for images that failed to decode, and paths found not to exist. Get fills both
 * sets, and IsLoaded reports whether a path is already in either one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calvomex.ModManager.ViewModels
{
    public class SelectedCategoryGroup
    {
        public string CategoryDisplayName { get; set; }
        public CategoryItem? Category { get; set; }
        public ObservableCollection<SelectedEntry> Items { get; } = new();
    }

    public class SelectedEntry
    {
        public string Text { get; set; }
        public ModItem? Mod { get; set; }
        public ModItem? Target { get; set; }
        public string? Structure { get; set; }
        public bool HasStructure => !string.IsNullOrEmpty(Structure);
    }

    /// <summary>
    /// Decoded preview images, cached by file path. Each image is decoded once with
    /// <c>DecodePixelWidth=1280</c>; files that do not exist are remembered as missing.
    /// </summary>
    public static class PreviewImageCache
    {
        private static readonly Dictionary<string, ImageSource?> Cache =
            new Dictionary<string, ImageSource?>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> Missing =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsLoaded(string path)
        {
            // An empty path counts as resolved because Get returns null for it without a lookup.
            return string.IsNullOrEmpty(path) || Cache.ContainsKey(path) || Missing.Contains(path);
        }

        public static ImageSource? Get(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (Cache.TryGetValue(path, out var cached))
            {
                return cached;
            }

            // Only IsLoaded reads Missing, so Get checks a missing path on disk again on each
            // call, and the file can still load later.
            if (!File.Exists(path))
            {
                Missing.Add(path);
                return null;
            }

            ImageSource? image = null;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                // OnLoad reads the whole file during EndInit so the file is not left open, and
                // Freeze lets other threads use the image.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 1280;
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
            catch (FileNotFoundException)
            {
                // A file that vanishes between the check and the load is neither cached nor marked
                // missing, so the next call retries.
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception ex)
            {
                // Other failures fall through and cache null, so a bad image is not decoded again.
                Services.Logger.Error("Failed to load preview image " + path, ex);
            }

            // A path that loads after an earlier miss moves from Missing to Cache.
            Missing.Remove(path);
            Cache[path] = image;
            return image;
        }
    }

    /// <summary>
    /// Unsaved changes relative to the committed mod config.
    /// </summary>
    public class UnsavedSelection
    {
        public List<string> Added { get; } = new();
        public List<string> Dropped { get; } = new();
        public bool Any => Added.Count > 0 || Dropped.Count > 0;
    }
}
