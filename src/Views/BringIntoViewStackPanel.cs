using System.Windows.Controls;

namespace Calvomex.ModManager.Views;

/// <summary>Virtualizing stack panel that can reveal the row of a nested item container.</summary>
public class BringIntoViewStackPanel : VirtualizingStackPanel
{
    /// <summary>
    /// Scrolls the item at the given index into view, also when its container has been
    /// virtualized away.
    /// </summary>
    public void ScrollToIndex(int index)
    {
        if (index >= 0) BringIndexIntoView(index);
    }
}
