/*
 * Makes every WPF ComboBox in the application searchable: typing filters its items by display text
 * and opens the drop-down, while Enter, Tab, Down, losing focus or closing the list restore the
 * full list. A class-wide Loaded handler enables editing once per box and hooks the template's
 * text box, whose TextChanged events feed ApplyFilter. ApplyFilter and ClearFilter share three
 * private attached properties on each box: whether it has been set up, the private view it is
 * filtering, and a flag that is set while they run. TextChanged ignores changes made while that
 * flag is set.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Peltalix.Desktop.Services;

public static class SearchableComboBoxService
{
    public static void RegisterGlobalSearch()
    {
        // The final true makes the handler run even for Loaded events already marked handled, so
        // no box is skipped.
        EventManager.RegisterClassHandler(
            typeof(ComboBox),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnComboBoxLoaded),
            true);
    }

    private static void OnComboBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }

        // The class handler fires on every Loaded, including after a box is unloaded and reloaded,
        // so this flag stops the handlers below from being added twice.
        if (Equals(comboBox.GetValue(IsAttachedProperty), true))
        {
            return;
        }

        comboBox.SetValue(IsAttachedProperty, true);
        // Built-in text search is turned off so it does not compete with the filter, and
        // StaysOpenOnEdit keeps the list open while typing.
        comboBox.IsEditable = true;
        comboBox.IsTextSearchEnabled = false;
        comboBox.StaysOpenOnEdit = true;

        comboBox.IsKeyboardFocusWithinChanged += ComboBox_IsKeyboardFocusWithinChanged;
        comboBox.PreviewKeyDown += ComboBox_PreviewKeyDown;
        comboBox.DropDownClosed += ComboBox_DropDownClosed;
        // The template can be reapplied on a later load, so the text box is looked up again each
        // time.
        comboBox.Loaded += (_, _) => HookEditableTextBox(comboBox);

        HookEditableTextBox(comboBox);
    }
    private static void HookEditableTextBox(ComboBox comboBox)
    {
        // Returns quietly when the template has no PART_EditableTextBox, which includes a template
        // that is not applied yet; the later Loaded hook tries again.
        if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is not TextBox editableTextBox)
        {
            return;
        }

        // Removing the handler before adding it keeps exactly one subscription however often this
        // runs for the same text box.
        editableTextBox.TextChanged -= EditableTextBox_TextChanged;
        editableTextBox.TextChanged += EditableTextBox_TextChanged;
    }

    private static void EditableTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Returns when the text box is itself the item container of some ItemsControl rather than
        // the box's editor.
        var itemsControl = ItemsControl.ItemsControlFromItemContainer(textBox);
        if (itemsControl is not null)
        {
            return;
        }

        var comboBox = FindParentComboBox(textBox);
        // The IsFiltering flag is set while ApplyFilter or ClearFilter swap ItemsSource or refresh
        // views, which can rewrite the text; without this check those rewrites would start a new
        // filter.
        if (comboBox is null || Equals(comboBox.GetValue(IsFilteringProperty), true))
        {
            return;
        }

        // Text that only mirrors the selected item comes from a selection, not from typing.
        if (comboBox.SelectedItem is not null && GetDisplayText(comboBox, comboBox.SelectedItem) == textBox.Text)
        {
            ClearFilter(comboBox);
            return;
        }

        ApplyFilter(comboBox, textBox.Text);
    }

    private static ComboBox? FindParentComboBox(DependencyObject child)
    {
        // Walks up the visual tree from the text box to the nearest ComboBox, or returns null at
        // the root.
        var current = child;
        while (current is not null)
        {
            if (current is ComboBox cb)
            {
                return cb;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private static void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter accepts the current state: the full list comes back and the drop-down closes.
            ClearFilter(comboBox);
            comboBox.IsDropDownOpen = false;
            return;
        }

        if (e.Key is Key.Tab or Key.Down)
        {
            var text = comboBox.Text?.Trim() ?? string.Empty;
            // With no selection, Tab or Down picks the first item whose display text contains the
            // typed text, ignoring case; for example, typing "ahm" selects the first item showing
            // "Ahmed".
            if (!string.IsNullOrWhiteSpace(text) && comboBox.SelectedItem is null)
            {
                var match = comboBox.Items
                    .Cast<object>()
                    .FirstOrDefault(item => GetDisplayText(comboBox, item)
                        .Contains(text, StringComparison.CurrentCultureIgnoreCase));

                if (match is not null)
                {
                    comboBox.SelectedItem = match;
                }
            }

            ClearFilter(comboBox);
        }
    }

    private static void ComboBox_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to false, meaning focus has left the box and its children, clears the
        // filter.
        if (sender is ComboBox comboBox && e.NewValue is bool isFocused && !isFocused)
        {
            ClearFilter(comboBox);
        }
    }

    private static void ComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }

        // Closing the list while the user is still typing in the box keeps the filter; only a
        // close after focus has gone clears it.
        if (!comboBox.IsKeyboardFocusWithin)
        {
            ClearFilter(comboBox);
        }
    }

    /// <summary>
    /// Filters on a collection view of the box's own when ItemsSource is bound, and on Items
    /// otherwise, because WPF rejects setting Items.Filter in one case and not the other. Blank
    /// text shows every item.
    /// </summary>
    private static void ApplyFilter(ComboBox comboBox, string? searchText)
    {
        // Skips a box with nothing to filter: Items is empty, and either there is no ItemsSource
        // and no filter already on Items, or the underlying source (the SourceCollection of a
        // view) has no elements. An empty Items that comes from an active filter still goes
        // through, so the filter can be widened again.
        if (comboBox.Items.Count == 0 && (comboBox.ItemsSource is null ? comboBox.Items.Filter is null : !((comboBox.ItemsSource as CollectionView)?.SourceCollection ?? comboBox.ItemsSource).Cast<object>().Any()))
        {
            return;
        }

        var filter = (searchText ?? string.Empty).Trim();
        comboBox.SetValue(IsFilteringProperty, true);

        try
        {
            Predicate<object?> predicate = item =>
            {
                // The filter text is trimmed once, so text that is only spaces counts as blank and
                // matches every item.
                if (string.IsNullOrWhiteSpace(filter))
                {
                    return true;
                }

                return GetDisplayText(comboBox, item).Contains(filter, StringComparison.CurrentCultureIgnoreCase);
            };

            if (comboBox.ItemsSource is not null)
            {
                // The collection's default view is shared by every control bound to it, so the box
                // filters a view of its own, which stands as its items until ClearFilter.
                if (comboBox.ItemsSource is not CollectionView view || !ReferenceEquals(view, comboBox.GetValue(OwnViewProperty)))
                {
                    // A new CollectionViewSource gives a view that is not the default one,
                    // recorded in OwnViewProperty and set with SetCurrentValue so a binding on
                    // ItemsSource is kept.
                    view = (CollectionView)new CollectionViewSource { Source = comboBox.ItemsSource }.View;
                    comboBox.SetValue(OwnViewProperty, view);
                    // Turned off so the box's selection does not follow the new view's current
                    // position.
                    comboBox.IsSynchronizedWithCurrentItem = false;
                    comboBox.SetCurrentValue(ItemsControl.ItemsSourceProperty, view);
                }

                view.Filter = predicate;
                view.Refresh();
            }
            else
            {
                comboBox.Items.Filter = predicate;
                comboBox.Items.Refresh();
            }

            // Opens the list only for real search text while the user is in the box, so clearing
            // the text or filtering without focus does not pop it open.
            if (!string.IsNullOrWhiteSpace(filter) && comboBox.IsKeyboardFocusWithin)
            {
                comboBox.IsDropDownOpen = true;
            }
        }
        finally
        {
            comboBox.SetValue(IsFilteringProperty, false);
        }
    }

    private static void ClearFilter(ComboBox comboBox)
    {
        comboBox.SetValue(IsFilteringProperty, true);
        try
        {
            // Puts the original collection back in place of the box's own view; SetCurrentValue
            // leaves any binding on ItemsSource in force.
            if (comboBox.ItemsSource is CollectionView own && ReferenceEquals(own, comboBox.GetValue(OwnViewProperty)))
            {
                comboBox.SetCurrentValue(ItemsControl.ItemsSourceProperty, own.SourceCollection);
            }

            if (comboBox.ItemsSource is not null)
            {
                // Also clears any filter on the collection's default view.
                var view = CollectionViewSource.GetDefaultView(comboBox.ItemsSource);
                if (view is not null)
                {
                    view.Filter = null;
                    view.Refresh();
                }
            }
            else
            {
                comboBox.Items.Filter = null;
                comboBox.Items.Refresh();
            }
        }
        finally
        {
            comboBox.SetValue(IsFilteringProperty, false);
        }
    }

    /// <summary>
    /// Matches what the box shows: a ComboBoxItem's content, the DisplayMemberPath value formatted
    /// with the current culture, or else the item's ToString, with empty text for null.
    /// </summary>
    private static string GetDisplayText(ComboBox comboBox, object? item)
    {
        if (item is null)
        {
            return string.Empty;
        }

        if (item is ComboBoxItem comboBoxItem)
        {
            return comboBoxItem.Content?.ToString() ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(comboBox.DisplayMemberPath))
        {
            var value = GetPropertyValue(item, comboBox.DisplayMemberPath);
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        return item.ToString() ?? string.Empty;
    }

    private static object? GetPropertyValue(object item, string path)
    {
        var target = item;
        // Follows a dotted path one public property at a time, ignoring case; for "Customer.Name"
        // it reads item.Customer and then its Name. An unknown property or a null along the way
        // gives null.
        foreach (var part in path.Split('.'))
        {
            if (target is null)
            {
                return null;
            }

            var prop = target.GetType().GetProperty(part, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            target = prop?.GetValue(target);
        }

        return target;
    }

    /// <summary>
    /// Marks a box that already has its handlers and editing settings.
    /// </summary>
    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached(
            "IsAttached",
            typeof(bool),
            typeof(SearchableComboBoxService),
            new PropertyMetadata(false));

    /// <summary>
    /// The view ApplyFilter created for this box, so the filter and the restore only touch the view
    /// the box owns.
    /// </summary>
    private static readonly DependencyProperty OwnViewProperty =
        DependencyProperty.RegisterAttached(
            "OwnView",
            typeof(CollectionView),
            typeof(SearchableComboBoxService),
            new PropertyMetadata(null));

    /// <summary>
    /// Set while ApplyFilter or ClearFilter run, so the TextChanged they cause is ignored.
    /// </summary>
    private static readonly DependencyProperty IsFilteringProperty =
        DependencyProperty.RegisterAttached(
            "IsFiltering",
            typeof(bool),
            typeof(SearchableComboBoxService),
            new PropertyMetadata(false));
}
