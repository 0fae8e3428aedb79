/*
 * A WPF window for printing barcode labels for one inventory item. The user narrows the item list
 * by group, brand and search text, then picks an item, a barcode template loaded from the local
 * store, an optional variant barcode, a quantity and which fields to print. Every change rebuilds
 * a live preview through BarcodePrintService. Printing runs the same checks in TryBuildSelection
 * and then opens BarcodePrintPreviewWindow. Templates are re-read whenever the window is activated
 * or the template list is opened, and the current template selection is kept by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Window = System.Windows.Window;

namespace Peltalix.Desktop;

public partial class BarcodePrintingWindow : Window
{
    /// <summary>
    /// Store file that holds the saved barcode templates; it is re-read on each template reload
    /// rather than cached once.
    /// </summary>
    private const string TemplatesFileName = "barcode-templates.json";

    private readonly ProductInventoryLookupService _lookupService = new();
    private readonly LocalDataStoreService _storeService = new();
    /// <summary>
    /// Cached lookup rows used only for filtering and picking. It is cleared and refilled in place,
    /// while the preview and print paths reload full item records from the service.
    /// </summary>
    private readonly List<BeginningInventoryItemLookup> _lookupItems = [];
    private List<BarcodeTemplateRecord> _templates = [];
    /// <summary>
    /// Variant options for the selected item. The first entry is always the default choice, which
    /// carries an empty barcode.
    /// </summary>
    private List<BarcodeVariantChoice> _variantChoices = [];
    /// <summary>
    /// Null until the user applies an item and cleared again by the refresh button. Both the
    /// preview and the print path require it to be set.
    /// </summary>
    private BeginningInventoryItemLookup? _selectedItem;

    public BarcodePrintingWindow()
    {
        InitializeComponent();
        // Loaded does the first full load. Activated only re-reads templates, so templates saved
        // while the window was in the background appear when it regains focus.
        Loaded += BarcodePrintingWindow_Loaded;
        Activated += BarcodePrintingWindow_Activated;
    }

    private void BarcodePrintingWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadFilters();
        LoadItems();
        LoadTemplates();
        // Runs after the three loads so the preview reflects whatever template was auto-selected.
        // Template reloads skip their own refresh until IsLoaded is true.
        RefreshPreview();
    }

    private void BarcodePrintingWindow_Activated(object? sender, EventArgs e)
    {
        ReloadTemplatesPreservingSelection();
    }

    private void LoadFilters()
    {
        // Groups are sorted by SortOrder and then Code; brands are sorted by Code alone.
        GroupComboBox.ItemsSource = _lookupService.LoadGroups().OrderBy(current => current.SortOrder).ThenBy(current => current.Code).ToList();
        BrandComboBox.ItemsSource = _lookupService.LoadBrands().OrderBy(current => current.Code).ToList();
    }

    private void LoadItems()
    {
        _lookupItems.Clear();
        _lookupItems.AddRange(_lookupService.LoadItems().Select(MapToLookup));
    }

    private void LoadTemplates()
    {
        ReloadTemplatesPreservingSelection();
    }

    private void ReloadTemplatesPreservingSelection()
    {
        // The selected Id is captured before ItemsSource is replaced, because the old selected
        // object is not part of the new list.
        var selectedId = (TemplateComboBox.SelectedItem as BarcodeTemplateRecord)?.Id;

        _templates = _storeService.LoadList<BarcodeTemplateRecord>(TemplatesFileName)
            .OrderBy(current => current.Code)
            .ThenBy(current => current.ArabicName)
            .ToList();

        TemplateComboBox.ItemsSource = _templates;

        // The previous selection is restored by Id match. If that template no longer exists, or
        // none was selected, the first template is selected when any exist.
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            var existing = _templates.FirstOrDefault(current => current.Id == selectedId);
            if (existing is not null)
            {
                TemplateComboBox.SelectedItem = existing;
            }
        }

        if (TemplateComboBox.SelectedItem is null && _templates.Count > 0)
        {
            TemplateComboBox.SelectedIndex = 0;
        }

        // Before the window has loaded, the Loaded handler performs the refresh itself.
        if (IsLoaded)
        {
            RefreshPreview();
        }
    }

    private void TemplateComboBox_DropDownOpened(object sender, EventArgs e)
    {
        ReloadTemplatesPreservingSelection();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Resets the search, selection, variants, filters and quantity, then reloads all data as
        // on first load. Quantity goes back to "1".
        SearchTextBox.Clear();
        SelectedItemTextBox.Clear();
        _selectedItem = null;
        _variantChoices.Clear();

        if (VariantBarcodeComboBox is not null)
        {
            VariantBarcodeComboBox.ItemsSource = null;
            VariantBarcodeComboBox.IsEnabled = false;
        }

        GroupComboBox.SelectedItem = null;
        BrandComboBox.SelectedItem = null;

        LoadFilters();
        LoadItems();
        LoadTemplates();
        QuantityTextBox.Text = "1";
        RefreshPreview();
    }

    private void FilterControl_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
        {
            RefreshPreview();
        }
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
        {
            RefreshPreview();
        }
    }

    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SearchAndSelectCurrent();
        }
    }

    private void SearchAndSelectButton_Click(object sender, RoutedEventArgs e)
    {
        SearchAndSelectCurrent();
    }

    private void SearchAndSelectCurrent()
    {
        // With no match it shows a message; with exactly one match it selects that item directly;
        // otherwise it opens the picker over the filtered list.
        var filteredItems = GetFilteredItems();
        if (filteredItems.Count == 0)
        {
            System.Windows.MessageBox.Show("لا يوجد صنف مطابق للبحث الحالي.", "طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (filteredItems.Count == 1)
        {
            ApplySelectedItem(filteredItems[0]);
            return;
        }

        var picker = new ItemPickerWindow(filteredItems) { Owner = this };
        if (picker.ShowDialog() == true && picker.SelectedItem is not null)
        {
            ApplySelectedItem(picker.SelectedItem);
        }
    }

    private void ChooseItemButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ItemPickerWindow(GetFilteredItems()) { Owner = this };
        if (picker.ShowDialog() == true && picker.SelectedItem is not null)
        {
            ApplySelectedItem(picker.SelectedItem);
        }
    }

    private void ApplySelectedItem(BeginningInventoryItemLookup item)
    {
        _selectedItem = item;
        SelectedItemTextBox.Text = item.ToString();
        // The search box is set to the chosen item's name, so a later search starts from this
        // item.
        SearchTextBox.Text = item.ArabicName;
        // Variant choices are rebuilt before the final refresh, so the preview starts on the new
        // item's default choice.
        LoadVariantBarcodeChoices(item);
        RefreshPreview();
    }

    private List<BeginningInventoryItemLookup> GetFilteredItems()
    {
        // An empty group or brand selection means no filter on that field. The search text
        // matches, case-insensitively, any substring of the name, the code or any of the item's
        // barcodes. For example, "45" matches an item whose barcode is "123456".
        var search = SearchTextBox.Text.Trim();
        var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;

        return _lookupItems
            .Where(item => string.IsNullOrWhiteSpace(groupId) || string.Equals(item.GroupId, groupId, StringComparison.OrdinalIgnoreCase))
            .Where(item => string.IsNullOrWhiteSpace(brandId) || string.Equals(item.BrandId, brandId, StringComparison.OrdinalIgnoreCase))
            .Where(item =>
                string.IsNullOrWhiteSpace(search) ||
                item.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Code.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.AllBarcodes.Any(barcode => barcode.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(item => item.Code)
            .ThenBy(item => item.ArabicName)
            .ToList();
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        // When this returns true, item, unit and template are all set, which the null-forgiving
        // operators below rely on.
        if (!TryBuildSelection(out var item, out var unit, out var template, out var quantity, out var selectedFields, out var barcodeOverride, out var displayNameOverride))
        {
            return;
        }

        var document = BarcodePrintService.CreatePreviewDocument(item!, unit!, template!, quantity, selectedFields, barcodeOverride: barcodeOverride, displayNameOverride: displayNameOverride);
        var preview = new BarcodePrintPreviewWindow(document, item!, unit!, template!, quantity, selectedFields, barcodeOverride, displayNameOverride) { Owner = this };
        preview.ShowDialog();
    }

    private bool TryBuildSelection(out ItemRecord? item, out ItemUnitRecord? unit, out BarcodeTemplateRecord? template, out int quantity, out List<string> selectedFields, out string? barcodeOverride, out string? displayNameOverride)
    {
        // Every out parameter is assigned up front because each early return must leave all of
        // them set.
        item = null;
        unit = null;
        template = null;
        quantity = 0;
        selectedFields = null!;
        barcodeOverride = null;
        displayNameOverride = null;

        if (_selectedItem is null)
        {
            System.Windows.MessageBox.Show("اختر صنفًا أولاً.", "طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        template = TemplateComboBox.SelectedItem as BarcodeTemplateRecord;
        if (template is null)
        {
            System.Windows.MessageBox.Show("اختر تصميم الباركود أولاً.", "طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Unlike the preview, which falls back to 1, printing rejects a quantity that is
        // non-numeric, zero or negative.
        if (!int.TryParse(QuantityTextBox.Text.Trim(), out quantity) || quantity <= 0)
        {
            System.Windows.MessageBox.Show("أدخل كمية صحيحة للطباعة.", "طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        selectedFields = GetSelectedFields();
        if (selectedFields.Count == 0)
        {
            System.Windows.MessageBox.Show("اختر عنصرًا واحدًا على الأقل ليظهر في الطباعة.", "طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Reloads the full item record by Id, since the cached lookup row lacks what printing
        // needs.
        item = _lookupService.LoadItems().FirstOrDefault(current => current.Id == _selectedItem.ItemId);

        if (item is null)
        {
            System.Windows.MessageBox.Show("تعذر تحميل بيانات الصنف المحدد.", "طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // Picks the default unit first, because true sorts after false in descending order, and
        // then the smallest Factor. For example, units with (IsDefault false, Factor 1) and
        // (IsDefault true, Factor 12) yield the Factor 12 unit. If no unit is default, Factor 1
        // wins.
        unit = item.Units
            .OrderByDescending(current => current.IsDefault)
            .ThenBy(current => current.Factor)
            .FirstOrDefault();

        if (unit is null)
        {
            System.Windows.MessageBox.Show("الصنف لا يحتوي على وحدة قياس صالحة للطباعة.", "طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Only a non-default variant overrides the barcode and name. The printed name becomes the
        // item name, a dash, then the variant's display name.
        if (VariantBarcodeComboBox?.SelectedItem is BarcodeVariantChoice variantChoice &&
            !variantChoice.IsDefault)
        {
            barcodeOverride = EnglishDigitsService.NormalizeDigits(variantChoice.Barcode).Trim();
            displayNameOverride = $"{item.ArabicName} - {variantChoice.DisplayName}";
        }

        return true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Fields are identified by each checkbox's Content text and are added in this fixed order.
    /// </summary>
    private List<string> GetSelectedFields()
    {
        var fields = new List<string>();
        AddIfChecked(fields, LogoCheckBox);
        AddIfChecked(fields, CompanyNameCheckBox);
        AddIfChecked(fields, ItemNameCheckBox);
        AddIfChecked(fields, PriceCheckBox);
        AddIfChecked(fields, CurrencyCheckBox);
        AddIfChecked(fields, UnitCheckBox);
        AddIfChecked(fields, GroupCheckBox);
        AddIfChecked(fields, BrandCheckBox);
        AddIfChecked(fields, BarcodeCheckBox);
        return fields;
    }

    private static void AddIfChecked(List<string> fields, System.Windows.Controls.CheckBox checkBox)
    {
        // A checked box whose Content is not a string contributes nothing.
        if (checkBox.IsChecked == true && checkBox.Content is string value)
        {
            fields.Add(value);
        }
    }

    /// <summary>
    /// Mirrors TryBuildSelection without message boxes: each missing piece shows a placeholder
    /// instead, and an invalid quantity falls back to 1 so the preview still renders.
    /// </summary>
    private void RefreshPreview()
    {
        var template = TemplateComboBox.SelectedItem as BarcodeTemplateRecord;
        if (_selectedItem is null || template is null)
        {
            PreviewInfoTextBlock.Text = "اختر الصنف والتصميم أولاً";
            SetPreviewContent(CreatePlaceholderElement("اختر الصنف والتصميم أولاً"));
            return;
        }

        var selectedFields = GetSelectedFields();
        // Reads the item list from the service again on every refresh, so the preview reflects
        // current stored data.
        var item = _lookupService.LoadItems().FirstOrDefault(current => current.Id == _selectedItem.ItemId);

        if (item is null)
        {
            PreviewInfoTextBlock.Text = "تعذر تحميل بيانات الصنف";
            SetPreviewContent(CreatePlaceholderElement("تعذر تحميل بيانات الصنف المحدد"));
            return;
        }

        var unit = item.Units
            .OrderByDescending(current => current.IsDefault)
            .ThenBy(current => current.Factor)
            .FirstOrDefault();

        if (unit is null)
        {
            PreviewInfoTextBlock.Text = "لا توجد وحدة قياس صالحة";
            SetPreviewContent(CreatePlaceholderElement("الصنف لا يحتوي على وحدة قياس صالحة للطباعة"));
            return;
        }

        var variantChoice = VariantBarcodeComboBox?.SelectedItem as BarcodeVariantChoice;
        var barcodeOverride = variantChoice is not null && !variantChoice.IsDefault
            ? EnglishDigitsService.NormalizeDigits(variantChoice.Barcode).Trim()
            : null;
        var displayNameOverride = variantChoice is not null && !variantChoice.IsDefault
            ? $"{item.ArabicName} - {variantChoice.DisplayName}"
            : null;

        if (!int.TryParse(QuantityTextBox.Text.Trim(), out var quantity) || quantity <= 0)
        {
            quantity = 1;
        }

        PreviewInfoTextBlock.Text = variantChoice is not null && !variantChoice.IsDefault
            ? $"التصميم: {template.ArabicName} | المتغير: {variantChoice.DisplayName}"
            : $"التصميم: {template.ArabicName} | معاينة مباشرة";
        SetPreviewContent(BarcodePrintService.CreatePreviewLayout(item, unit, template, quantity, selectedFields, barcodeOverride, displayNameOverride));
    }

    /// <summary>
    /// The host panel holds exactly one element, so the previous preview is cleared before the new
    /// one is added.
    /// </summary>
    private void SetPreviewContent(FrameworkElement element)
    {
        PreviewHostPanel.Children.Clear();
        PreviewHostPanel.Children.Add(element);
    }

    /// <summary>
    /// Builds a white, rounded, 260-unit-high bordered box with the message centred in it, used
    /// whenever no real preview can be built.
    /// </summary>
    private static FrameworkElement CreatePlaceholderElement(string message)
    {
        var grid = new Border
        {
            Height = 260,
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DCE5F1")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14)
        };

        grid.Child = new System.Windows.Controls.TextBlock
        {
            Text = message,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center,
            FontSize = 20,
            Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B778A"))
        };

        return grid;
    }

    private void LoadVariantBarcodeChoices(BeginningInventoryItemLookup item)
    {
        _variantChoices = BuildVariantChoices(item).ToList();
        VariantBarcodeComboBox.ItemsSource = _variantChoices;
        VariantBarcodeComboBox.DisplayMemberPath = nameof(BarcodeVariantChoice.DisplayText);
        VariantBarcodeComboBox.SelectedValuePath = nameof(BarcodeVariantChoice.Barcode);
        // Because the default entry is always present, the list has at least one entry. The box is
        // enabled only when at least one real variant exists, and it starts on the default.
        VariantBarcodeComboBox.IsEnabled = _variantChoices.Count > 1;
        VariantBarcodeComboBox.SelectedIndex = _variantChoices.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// This is a lazy iterator, so the movement file is read only when the caller enumerates it;
    /// here that happens through ToList.
    /// </summary>
    private IEnumerable<BarcodeVariantChoice> BuildVariantChoices(BeginningInventoryItemLookup item)
    {
        yield return new BarcodeVariantChoice
        {
            IsDefault = true,
            DisplayName = "باركود الصنف الافتراضي",
            Barcode = string.Empty
        };

        // Variant barcodes come from the tracking entries of this item's movement records, matched
        // on item Id case-insensitively.
        var movements = _storeService.LoadList<ItemMovementRecord>("item-movements.json");
        // An entry qualifies if it has a barcode and either a variant tracking type or a variant
        // value name. Duplicates are merged on the key trimmed barcode, first variant Id and
        // second variant Id, compared case-insensitively, keeping the first entry seen. For
        // example, " 123 " and "123" with the same Ids share the key "123|v1|v2".
        var choices = movements
            .Where(m => string.Equals(m.ItemId, item.ItemId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(m => m.TrackingEntries ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t.Barcode))
            .Where(t => TrackingTypeHelper.IsVariant(t.TrackingType) ||
                       !string.IsNullOrWhiteSpace(t.Variant1ValueName) ||
                       !string.IsNullOrWhiteSpace(t.Variant2ValueName))
            .GroupBy(t => $"{t.Barcode.Trim()}|{t.Variant1ValueId ?? string.Empty}|{t.Variant2ValueId ?? string.Empty}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(t => t.Variant1ValueName)
            .ThenBy(t => t.Variant2ValueName)
            .ThenBy(t => t.Barcode)
            .ToList();

        foreach (var entry in choices)
        {
            // The label is the first value name alone when there is no second value. Otherwise it
            // is both names joined by a dash. When both names are blank, the raw barcode is used.
            var display = string.IsNullOrWhiteSpace(entry.Variant2ValueName)
                ? entry.Variant1ValueName
                : $"{entry.Variant1ValueName} - {entry.Variant2ValueName}";

            if (string.IsNullOrWhiteSpace(display))
            {
                display = entry.Barcode;
            }

            yield return new BarcodeVariantChoice
            {
                IsDefault = false,
                DisplayName = display,
                Barcode = EnglishDigitsService.NormalizeDigits(entry.Barcode).Trim()
            };
        }
    }

    /// <summary>
    /// Projects a stored item into a lookup row. A null unit list becomes empty, so later unit
    /// queries need no null check.
    /// </summary>
    private static BeginningInventoryItemLookup MapToLookup(ItemRecord item) =>
        new()
        {
            ItemId = item.Id,
            Code = item.Code,
            ArabicName = item.ArabicName,
            ItemType = item.ItemType,
            GroupId = item.GroupId,
            GroupName = item.GroupName,
            BrandId = item.BrandId,
            BrandName = item.BrandName,
            ImagePath = item.ImagePath,
            Units = item.Units ?? []
        };
}
