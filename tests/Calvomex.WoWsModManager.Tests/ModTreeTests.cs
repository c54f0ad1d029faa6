/*
 * Tests the tick rules of the mod tree: when a ticked ModItem will install, how
 * SelectDefaultDescendant picks a radio, how ClearSelectionBranches unticks whole branches, and
 * how ModGroup.ToggleAll behaves. Rows with HasPayload false act as headings, which changes all
 * four rules.
 */
using System.Linq;
using Calvomex.ModManager.ViewModels;
using Xunit;

namespace Calvomex.WoWsModManager.Tests;

public class ModTreeTests
{
    /// <summary>
    /// Builds a row that has its own payload and links each child both ways, through Parent and
    /// through Children.
    /// </summary>
    static ModItem Row(string id, params ModItem[] children)
    {
        var row = new ModItem { Id = id, HasPayload = true };
        foreach (var child in children)
        {
            child.Parent = row;
            row.Children.Add(child);
        }
        return row;
    }

    [Fact]
    public void TickedChildInstallsOnlyUnderATickedParentOrAHeading()
    {
        var child = Row("child");
        var parent = Row("parent", child);
        child.IsChecked = true;
        // A ticked child under an unticked parent does not install.
        Assert.False(child.WillInstall);
        parent.IsChecked = true;
        Assert.True(child.WillInstall);

        var option = Row("option");
        var heading = Row("heading", option);
        // A row with no payload becomes a sub-category heading. An option ticked under it
        // installs, while the heading itself does not.
        heading.HasPayload = false;
        option.IsChecked = true;
        Assert.True(heading.IsSubCategory);
        Assert.True(option.WillInstall);
        Assert.False(heading.WillInstall);
    }

    [Fact]
    public void DefaultDescendantTicksTheFirstAvailableRadioUnlessOneIsPicked()
    {
        var off = Row("off");
        off.IsUnavailable = true;
        var a = Row("a");
        var b = Row("b");
        var parent = Row("parent", off, a, b);
        parent.RequireRadio = true;
        foreach (var radio in parent.Children) radio.IsRadio = true;

        // off is unavailable, so the first available radio, a, is ticked together with parent, and
        // the call returns true.
        Assert.True(parent.SelectDefaultDescendant());
        Assert.Equal(new[] { "parent", "a" }, new[] { parent, off, a, b }.Where(m => m.IsChecked).Select(m => m.Id));

        parent.ClearSelection();
        // Once b is picked by hand, the default must not tick a as well.
        b.IsChecked = true;
        parent.SelectDefaultDescendant();
        Assert.False(a.IsChecked);

        var heading = Row("heading", Row("x"), Row("y"));
        heading.HasPayload = false;
        // For a heading, the call still returns true, but only the first child is ticked; the
        // heading stays unticked.
        Assert.True(heading.SelectDefaultDescendant());
        Assert.False(heading.IsChecked);
        Assert.True(heading.Children[0].IsChecked);
    }

    [Fact]
    public void ClearingBranchesUnticksEveryRowBelowAHeading()
    {
        var leaf = Row("leaf");
        var heading = Row("heading", Row("menu", leaf));
        heading.HasPayload = false;
        heading.Children[0].HasPayload = false;
        leaf.IsChecked = true;
        var other = Row("other");
        other.IsChecked = true;
        Assert.True(heading.IsBranchChecked);

        // The leaf sits two payload-less levels down and still gets cleared. The top-level row
        // other is cleared as well.
        ModItem.ClearSelectionBranches(new[] { heading, other });

        Assert.False(leaf.IsChecked);
        Assert.False(other.IsChecked);
        Assert.False(heading.IsBranchChecked);
    }

    [Fact]
    public void HeaderClickPicksAndClearsTheGroup()
    {
        var group = new ModGroup();
        var unavailable = Row("u");
        unavailable.IsUnavailable = true;
        foreach (var mod in new[] { Row("a"), Row("b"), unavailable }) group.Mods.Add(mod);

        // The first ToggleAll ticks a and b and skips the unavailable u. The second ToggleAll
        // clears them.
        group.ToggleAll();
        Assert.Equal(new[] { "a", "b" }, group.Mods.Where(m => m.IsChecked).Select(m => m.Id));
        group.ToggleAll();
        Assert.DoesNotContain(group.Mods, m => m.IsChecked);

        group.IsExclusive = true;
        group.Mods[1].IsChecked = true;
        // In an exclusive group that already has a tick, ToggleAll clears it. Called on an empty
        // group, it ticks only the first row, a.
        group.ToggleAll();
        Assert.DoesNotContain(group.Mods, m => m.IsChecked);
        group.ToggleAll();
        Assert.Equal(new[] { "a" }, group.Mods.Where(m => m.IsChecked).Select(m => m.Id));
    }
}
