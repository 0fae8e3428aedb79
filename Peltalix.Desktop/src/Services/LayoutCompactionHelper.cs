using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Closes the gaps that hidden fields leave in the invoice windows. The windows collapse field
/// panels from the field-visibility settings and then call these helpers, which can run again at
/// any time: the original layout is remembered on the first call, so fields that come back take
/// their old places again.
/// </summary>
public static class LayoutCompactionHelper
{
    private static readonly ConditionalWeakTable<Grid, GridLayoutSnapshot> GridSnapshots = new();

    /// <summary>
    /// Set on a panel that this helper collapsed only because all of its own children were
    /// collapsed, so it can be shown again once one of them is visible.
    /// </summary>
    private static readonly DependencyProperty CollapsedByCompactionProperty =
        DependencyProperty.RegisterAttached(
            "CollapsedByCompaction",
            typeof(bool),
            typeof(LayoutCompactionHelper),
            new PropertyMetadata(false));

    /// <summary>
    /// Moves the visible children of the grid into consecutive columns in their original order and
    /// gives the freed columns zero width, so hidden fields leave no empty column between the
    /// others. Each kept column keeps the width definition of the column it came from. Columns
    /// that never held a child (spacers) are kept as they are.
    /// </summary>
    public static void CompactGridColumns(Grid? grid)
    {
        if (grid is null || grid.ColumnDefinitions.Count == 0)
        {
            return;
        }

        var snapshot = GridSnapshots.GetValue(grid, CaptureSnapshot);
        if (snapshot.Columns.Count != grid.ColumnDefinitions.Count)
        {
            // The window rebuilt its columns; the new layout becomes the original one.
            snapshot = CaptureSnapshot(grid);
            GridSnapshots.AddOrUpdate(grid, snapshot);
        }

        var originalCount = snapshot.Columns.Count;

        // Elements added to the grid after the first call have no recorded place yet.
        foreach (UIElement child in grid.Children)
        {
            if (!snapshot.Placements.ContainsKey(child))
            {
                snapshot.Placements[child] = (Math.Min(Grid.GetColumn(child), originalCount - 1), Math.Max(1, Grid.GetColumnSpan(child)));
            }
        }

        var children = grid.Children.Cast<UIElement>().ToList();
        foreach (var child in children)
        {
            RestoreOrCollapseEmptyPanel(child);
        }

        var occupied = new bool[originalCount];
        var visibleInColumn = new bool[originalCount];
        foreach (var child in children)
        {
            var (column, span) = snapshot.Placements[child];
            var visible = child.Visibility != Visibility.Collapsed;
            for (var index = column; index < Math.Min(originalCount, column + span); index++)
            {
                occupied[index] = true;
                if (visible)
                {
                    visibleInColumn[index] = true;
                }
            }
        }

        // A column stays when a visible child uses it or when no child ever used it.
        var map = new int[originalCount];
        var kept = new List<int>();
        for (var index = 0; index < originalCount; index++)
        {
            if (visibleInColumn[index] || !occupied[index])
            {
                map[index] = kept.Count;
                kept.Add(index);
            }
            else
            {
                map[index] = -1;
            }
        }

        for (var index = 0; index < originalCount; index++)
        {
            var definition = grid.ColumnDefinitions[index];
            if (index < kept.Count)
            {
                var source = snapshot.Columns[kept[index]];
                definition.Width = source.Width;
                definition.MinWidth = source.MinWidth;
                definition.MaxWidth = source.MaxWidth;
            }
            else
            {
                definition.MinWidth = 0;
                definition.Width = new GridLength(0);
            }
        }

        foreach (var child in children)
        {
            var (column, span) = snapshot.Placements[child];
            if (child.Visibility == Visibility.Collapsed)
            {
                // Collapsed children take no space; they only keep a valid column.
                Grid.SetColumn(child, Math.Max(0, map[column]));
                Grid.SetColumnSpan(child, 1);
                continue;
            }

            var last = Math.Min(originalCount, column + span) - 1;
            var keptInSpan = Enumerable.Range(column, last - column + 1).Where(index => map[index] >= 0).ToList();
            var newColumn = keptInSpan.Count > 0 ? map[keptInSpan[0]] : 0;
            Grid.SetColumn(child, newColumn);
            Grid.SetColumnSpan(child, Math.Max(1, keptInSpan.Count));
        }
    }

    /// <summary>
    /// Field panels in a wrap panel already give up their space when collapsed; what is left is a
    /// visible wrapper whose fields are all hidden, which still shows its margin as a gap. Such a
    /// wrapper is collapsed, and shown again once one of its fields is visible.
    /// </summary>
    public static void CompactWrapPanel(WrapPanel? panel)
    {
        if (panel is null)
        {
            return;
        }

        foreach (UIElement child in panel.Children)
        {
            RestoreOrCollapseEmptyPanel(child);
        }
    }

    private static void RestoreOrCollapseEmptyPanel(UIElement element)
    {
        if (element is not Panel panel || panel.Children.Count == 0)
        {
            return;
        }

        var collapsedByHelper = (bool)panel.GetValue(CollapsedByCompactionProperty);
        if (panel.Visibility == Visibility.Collapsed && !collapsedByHelper)
        {
            // Hidden by the window itself; left alone.
            return;
        }

        var anyVisible = panel.Children.Cast<UIElement>().Any(child => child.Visibility != Visibility.Collapsed);
        if (anyVisible && collapsedByHelper)
        {
            panel.ClearValue(CollapsedByCompactionProperty);
            panel.Visibility = Visibility.Visible;
        }
        else if (!anyVisible && panel.Visibility != Visibility.Collapsed)
        {
            panel.SetValue(CollapsedByCompactionProperty, true);
            panel.Visibility = Visibility.Collapsed;
        }
    }

    private static GridLayoutSnapshot CaptureSnapshot(Grid grid)
    {
        var snapshot = new GridLayoutSnapshot();
        foreach (var definition in grid.ColumnDefinitions)
        {
            snapshot.Columns.Add(new ColumnSnapshot(definition.Width, definition.MinWidth, definition.MaxWidth));
        }

        var count = snapshot.Columns.Count;
        foreach (UIElement child in grid.Children)
        {
            snapshot.Placements[child] = (Math.Min(Grid.GetColumn(child), count - 1), Math.Max(1, Grid.GetColumnSpan(child)));
        }

        return snapshot;
    }

    private sealed record ColumnSnapshot(GridLength Width, double MinWidth, double MaxWidth);

    private sealed class GridLayoutSnapshot
    {
        public List<ColumnSnapshot> Columns { get; } = [];
        public Dictionary<UIElement, (int Column, int Span)> Placements { get; } = [];
    }
}
