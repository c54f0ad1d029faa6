/*
 * Holds one navigation category for the mods list: a localized name, an icon drawn from a glyph or
 * from path data, a badge count and its mod groups. DisplayName and HasConflict notify listeners
 * only when NotifyLanguageChanged or NotifyConflictChanged is called.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace Calvomex.ModManager.ViewModels;

public class CategoryItem : ObservableObject
{
    private int _badge;

    public string NameKey { get; set; } = null!;

    public string? IconGlyph { get; set; }

    public string? IconPathData { get; set; }
    public bool IconPathStroked { get; set; }

    public bool HasIconPath => !string.IsNullOrEmpty(IconPathData);

    /// <summary>
    /// A glyph is used whenever no path data is set, so an item with neither still reports
    /// HasIconGlyph as true.
    /// </summary>
    public bool HasIconGlyph => !HasIconPath;

    public bool HasStrokedIcon => HasIconPath && IconPathStroked;

    public bool HasFilledIcon => HasIconPath && !IconPathStroked;

    /// <summary>Set when this category's mods aren't available to show.</summary>
    public bool IsUnavailable { get; set; }

    /// <summary>Set by the mods list's conflict scan; drives the orange nav icon.</summary>
    public bool HasConflict { get; set; }

    public void NotifyConflictChanged() => OnPropertyChanged(nameof(HasConflict));

    public ObservableCollection<ModGroup> Groups { get; } = new();

    public string? DisplayNameOverride { get; set; }

    public string DisplayName => DisplayNameOverride ?? (Application.Current.TryFindResource(NameKey) as string ?? NameKey);

    public int Badge { get => _badge; set => Set(ref _badge, value); }

    public void NotifyLanguageChanged() => OnPropertyChanged(nameof(DisplayName));
}
