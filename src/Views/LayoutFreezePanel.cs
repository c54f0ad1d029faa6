using System.Windows;
using System.Windows.Controls;

namespace Calvomex.ModManager.Views;

/// <summary>
/// A StackPanel whose layout can be frozen while its children are being restyled. When
/// all rows of a collection are swapped at once, freezing the panel skips the
/// per-swap remeasure the StackPanel would run between items, and <see cref="Thaw"/> then
/// remeasures once with every row in its final state. The panel keeps its size across the
/// whole swap, so nothing collapses and the scroll position does not jump.
/// </summary>
public class LayoutFreezePanel : StackPanel
{
    private Size _measured;
    private Size _arranged;
    private bool _hasMeasured;
    private bool _hasArranged;
    private bool _frozen;

    public bool IsFrozen => _frozen;

    public void Freeze()
    {
        if (_hasMeasured && _hasArranged) _frozen = true;
    }

    public void Thaw()
    {
        if (!_frozen) return;

        _frozen = false;
        InvalidateMeasure();
        InvalidateArrange();
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (_frozen) return _measured;
        _measured = base.MeasureOverride(constraint);
        _hasMeasured = true;
        return _measured;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (_frozen) return _arranged;
        _arranged = base.ArrangeOverride(arrangeSize);
        _hasArranged = true;
        return _arranged;
    }
}
