/*
 * Shows a filterable grid of stock items in which each row's Arabic name, smallest-unit cost, and
 * one chosen unit's barcode and three prices can be edited and then saved together. Each load
 * reads all items from ProductInventoryLookupService, narrows them by the picked item, type,
 * group, brand and search text, and reuses a cached row view model per item id so that unsaved
 * edits survive re-filtering. Saving first validates every visible row and stops at the first
 * problem, leaving nothing written. It then applies the rows to a freshly loaded item list, writes
 * that list in one call, drops the saved rows from the cache and reloads.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ItemGuideWindow : Window
{
    private readonly ProductInventoryLookupService _lookupService = new();
    /// <summary>
    /// Bound as the grid's ItemsSource on load; LoadItems clears and refills this same instance
    /// rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<ItemGuideRowViewModel> _rows = [];
    // Rows already built, by item id, so that a search or filter shows them again with their
    // unsaved edits. Refresh empties it, and a save drops the rows it has written.
    private readonly Dictionary<string, ItemGuideRowViewModel> _builtRows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty means no single-item restriction. The picker sets it and Refresh clears it, and while
    /// set it is combined with every other filter.
    /// </summary>
    private string _selectedItemId = string.Empty;

    public ItemGuideWindow()
    {
        InitializeComponent();
        // Grid binding and the first load wait for Loaded, after InitializeComponent has created
        // the named controls.
        Loaded += ItemGuideWindow_Loaded;
    }

    private void ItemGuideWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The source is bound and the type filter set to its first entry before the first
        // LoadItems, so that load already uses that entry.
        ItemsDataGrid.ItemsSource = _rows;
        ItemTypeFilterComboBox.SelectedIndex = 0;
        RefreshLookups();
        LoadItems();
    }

    private void RefreshLookups()
    {
        GroupFilterComboBox.ItemsSource = _lookupService.LoadGroups().OrderBy(x => x.SortOrder).ThenBy(x => x.Code).ToList();
        BrandFilterComboBox.ItemsSource = _lookupService.LoadBrands().OrderBy(x => x.Code).ToList();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _builtRows.Clear();
        _selectedItemId = string.Empty;
        SelectedItemTextBox.Text = string.Empty;
        SearchTextBox.Text = string.Empty;
        ItemTypeFilterComboBox.SelectedIndex = 0;
        GroupFilterComboBox.SelectedIndex = -1;
        GroupFilterComboBox.Text = string.Empty;
        BrandFilterComboBox.SelectedIndex = -1;
        BrandFilterComboBox.Text = string.Empty;
        RefreshLookups();
        LoadItems();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
    {
        LoadItems();
    }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Skips reloads raised before the window has loaded, such as while initial control values
        // are being set.
        if (!IsLoaded)
        {
            return;
        }

        LoadItems();
    }

    private void FilterControl_Changed(object sender, EventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        LoadItems();
    }

    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker is offered every item, sorted by code, regardless of the filters now in
        // force.
        var lookups = _lookupService.LoadItems()
            .Select(MapToLookup)
            .OrderBy(x => x.Code)
            .ToList();

        var picker = new ItemPickerWindow(lookups)
        {
            Owner = this
        };

        // A cancelled dialog, or one closed with nothing chosen, leaves the current filter
        // untouched.
        if (picker.ShowDialog() != true || picker.SelectedItem == null)
        {
            return;
        }

        _selectedItemId = picker.SelectedItem.ItemId;
        // The picked item is combined with the other filters, so if the type filter excludes it
        // the grid shows no rows.
        SelectedItemTextBox.Text = $"{picker.SelectedItem.Code} - {picker.SelectedItem.ArabicName}";
        LoadItems();
    }

    /// <summary>
    /// Rebuilds the visible list from a fresh read each time. An item with a cached row shows that
    /// row and its edits, and other items get a new row built from the stored record, which is then
    /// cached.
    /// </summary>
    private void LoadItems()
    {
        _rows.Clear();

        var filteredItems = ApplyFilter(_lookupService.LoadItems());
        foreach (var item in filteredItems)
        {
            // For example, edit item A's price, type a search that hides A, then clear it: the
            // same row instance returns with the edited price.
            _rows.Add(_builtRows.TryGetValue(item.Id, out var row) ? row : _builtRows[item.Id] = ItemGuideRowViewModel.FromItem(item));
        }

        ItemsCountTextBox.Text = $"عدد الأصناف: {_rows.Count}";
    }

    /// <summary>
    /// Every filter is ANDed, and an empty or whitespace filter places no restriction. Item id,
    /// type and search compare ignoring case; group and brand ids use exact ordinal equality.
    /// Search is a substring match on Arabic name, English name, code or any barcode of any unit.
    /// Results are sorted by group name, then brand name, then code.
    /// </summary>
    private IEnumerable<ItemRecord> ApplyFilter(IEnumerable<ItemRecord> source)
    {
        var search = SearchTextBox.Text.Trim();
        var selectedType = GetSelectedContent(ItemTypeFilterComboBox);
        // Empty when nothing is selected, for example after Refresh sets SelectedIndex to -1, so
        // that filter is then ignored.
        var selectedGroupId = GroupFilterComboBox.SelectedValue?.ToString() ?? string.Empty;
        var selectedBrandId = BrandFilterComboBox.SelectedValue?.ToString() ?? string.Empty;

        return source
            .Where(item => string.IsNullOrWhiteSpace(_selectedItemId) || string.Equals(item.Id, _selectedItemId, StringComparison.OrdinalIgnoreCase))
            .Where(item => string.IsNullOrWhiteSpace(selectedType) || string.Equals(selectedType, "الكل", StringComparison.OrdinalIgnoreCase) || string.Equals(item.ItemType, selectedType, StringComparison.OrdinalIgnoreCase))
            .Where(item => string.IsNullOrWhiteSpace(selectedGroupId) || item.GroupId == selectedGroupId)
            .Where(item => string.IsNullOrWhiteSpace(selectedBrandId) || item.BrandId == selectedBrandId)
            .Where(item => string.IsNullOrWhiteSpace(search)
                || item.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || item.EnglishName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || item.Code.Contains(search, StringComparison.OrdinalIgnoreCase)
                || item.Units.Any(unit => unit.GetBarcodes().Any(barcode => barcode.Contains(search, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(item => item.GroupName)
            .ThenBy(item => item.BrandName)
            .ThenBy(item => item.Code)
            .ToList();
    }

    private void SaveAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Only rows currently visible are validated and saved; cached edits in rows hidden by the
        // filters are not written.
        if (_rows.Count == 0)
        {
            System.Windows.MessageBox.Show("لا توجد أصناف ظاهرة لتعديلها.", "دليل الأصناف", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // Collects the new barcodes typed in this save pass, ignoring case, so two visible rows
        // cannot both claim the same new barcode.
        var pendingBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _rows)
        {
            if (row.SelectedUnit == null)
            {
                System.Windows.MessageBox.Show($"يجب اختيار وحدة قياس للصنف: {row.ArabicName}", "دليل الأصناف", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(row.ArabicName))
            {
                System.Windows.MessageBox.Show("اسم الصنف مطلوب في كل السطور قبل الحفظ.", "دليل الأصناف", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (row.BaseUnitCost < 0)
            {
                System.Windows.MessageBox.Show($"التكلفة لأصغر وحدة لا يمكن أن تكون سالبة للصنف: {row.ArabicName}", "دليل الأصناف", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var barcode = row.Barcode.Trim();

            // Only a changed, non-blank barcode is checked, so clearing a barcode passes. The
            // unit's stored Barcode1 is excluded from the lookup so the row does not clash with
            // its own old value. For example, changing "A1" to "B2" in two rows fails on the
            // second row, because Add returns false.
            if (row.IsBarcodeModified && !string.IsNullOrWhiteSpace(barcode)
                && (_lookupService.BarcodeExistsAnywhere(barcode, row.IgnoredBarcodes) || !pendingBarcodes.Add(barcode)))
            {
                System.Windows.MessageBox.Show($"الباركود المستخدم في الصنف {row.ArabicName} موجود بالفعل مع صنف أو وحدة أخرى.", "دليل الأصناف", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
        }

        // Items are reloaded here so that fields this window does not edit, and items not shown,
        // are written back as stored.
        var items = _lookupService.LoadItems();

        foreach (var row in _rows)
        {
            var item = items.FirstOrDefault(x => x.Id == row.ItemId);
            // A row whose item no longer exists is skipped without a message.
            if (item == null || row.SelectedUnit == null)
            {
                continue;
            }

            item.ArabicName = row.ArabicName.Trim();
            item.BaseUnitCost = row.BaseUnitCost;

            foreach (var unit in item.Units)
            {
                // Every unit's cost is derived from the base cost times its factor, floored at 1.
                // With a base of 2.5, a factor of 12 gives 30, while a factor of 0 or 0.5 gives
                // 2.5.
                unit.Cost = row.BaseUnitCost * Math.Max(unit.Factor, 1m);
            }

            // Barcode and prices go only to the selected unit; other units keep their stored
            // barcodes and prices.
            var targetUnit = item.Units.FirstOrDefault(unit => unit.UnitId == row.SelectedUnit.UnitId);
            if (targetUnit == null)
            {
                continue;
            }

            targetUnit.Barcode1 = row.Barcode.Trim();
            targetUnit.Price1 = row.Price1;
            targetUnit.Price2 = row.Price2;
            targetUnit.Price3 = row.Price3;
        }

        _lookupService.SaveItems(items);
        // Dropping the saved rows makes the following LoadItems rebuild them from the saved data.
        foreach (var row in _rows)
        {
            _builtRows.Remove(row.ItemId);
        }

        System.Windows.MessageBox.Show("تم تعديل بيانات الأصناف بنجاح.", "دليل الأصناف", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        LoadItems();
    }

    /// <summary>
    /// Converts a stored item into the record type the picker window takes, carrying Units across
    /// as the item's own Units value.
    /// </summary>
    private static BeginningInventoryItemLookup MapToLookup(ItemRecord item)
    {
        return new BeginningInventoryItemLookup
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
            Units = item.Units
        };
    }

    /// <summary>
    /// Uses a ComboBoxItem's content when one is selected, otherwise the control's trimmed text.
    /// </summary>
    private static string GetSelectedContent(System.Windows.Controls.ComboBox comboBox)
    {
        return comboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
            ? item.Content?.ToString() ?? string.Empty
            : comboBox.Text.Trim();
    }

    /// <summary>
    /// Holds one item's editable values. It tracks whether the barcode differs from the selected
    /// unit's stored barcode, which is what triggers the duplicate check on save.
    /// </summary>
    public sealed class ItemGuideRowViewModel : INotifyPropertyChanged
    {
        private string _arabicName = string.Empty;
        private UnitOptionViewModel? _selectedUnit;
        private decimal _baseUnitCost;
        private string _barcode = string.Empty;
        private string _originalBarcode = string.Empty;
        private decimal _price1;
        private decimal _price2;
        private decimal _price3;
        /// <summary>
        /// Set while SelectedUnit copies in a unit's values, so that assigning Barcode and
        /// OriginalBarcode does not recompute modification from a half-updated pair.
        /// </summary>
        private bool _suspendBarcodeTracking;
        private bool _isBarcodeModified;

        public string ItemId { get; set; } = string.Empty;
        public string ArabicName
        {
            get => _arabicName;
            set => SetField(ref _arabicName, value);
        }

        public string GroupName { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public decimal BaseUnitCost
        {
            get => _baseUnitCost;
            set => SetField(ref _baseUnitCost, value);
        }
        public ObservableCollection<UnitOptionViewModel> UnitOptions { get; } = [];
        public UnitOptionViewModel? SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // Choosing the unit already selected does nothing, so its typed barcode and prices
                // are kept. Setting null keeps the previous barcode and prices.
                if (!SetField(ref _selectedUnit, value))
                {
                    return;
                }

                if (value == null)
                {
                    return;
                }

                // Switching units discards any barcode and prices typed for the previous unit and
                // loads the new unit's stored values.
                _suspendBarcodeTracking = true;
                Barcode = value.Barcode1;
                OriginalBarcode = value.Barcode1;
                // Set explicitly because the suspended setters skipped the recomputation.
                _isBarcodeModified = false;
                _suspendBarcodeTracking = false;
                Price1 = value.Price1;
                Price2 = value.Price2;
                Price3 = value.Price3;
                // IgnoredBarcodes derives from SelectedUnit, so listeners are told it changed as
                // well.
                OnPropertyChanged(nameof(IgnoredBarcodes));
                OnPropertyChanged(nameof(IsBarcodeModified));
            }
        }
        public string Barcode
        {
            get => _barcode;
            set
            {
                if (!SetField(ref _barcode, value))
                {
                    return;
                }

                if (_suspendBarcodeTracking)
                {
                    return;
                }

                // The comparison trims and ignores case, so " abc " against "ABC" does not count
                // as modified.
                _isBarcodeModified = !string.Equals((_barcode ?? string.Empty).Trim(), (_originalBarcode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                OnPropertyChanged(nameof(IsBarcodeModified));
            }
        }
        public string OriginalBarcode
        {
            get => _originalBarcode;
            set
            {
                if (!SetField(ref _originalBarcode, value))
                {
                    return;
                }

                if (_suspendBarcodeTracking)
                {
                    return;
                }

                _isBarcodeModified = !string.Equals((_barcode ?? string.Empty).Trim(), (_originalBarcode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                OnPropertyChanged(nameof(IsBarcodeModified));
            }
        }
        public decimal Price1
        {
            get => _price1;
            set => SetField(ref _price1, value);
        }

        public decimal Price2
        {
            get => _price2;
            set => SetField(ref _price2, value);
        }

        public decimal Price3
        {
            get => _price3;
            set => SetField(ref _price3, value);
        }

        /// <summary>
        /// Holds only the selected unit's stored Barcode1, not its other barcodes.
        /// </summary>
        public IEnumerable<string> IgnoredBarcodes => string.IsNullOrWhiteSpace(SelectedUnit?.Barcode1) ? [] : [SelectedUnit.Barcode1];
        public bool IsBarcodeModified => _isBarcodeModified;

        /// <summary>
        /// Unit options are ordered by factor and then by name. The unit marked default is
        /// selected, falling back to the first option. An item with no units gets a null
        /// SelectedUnit, which blocks saving.
        /// </summary>
        public static ItemGuideRowViewModel FromItem(ItemRecord item)
        {
            var row = new ItemGuideRowViewModel
            {
                ItemId = item.Id,
                GroupName = item.GroupName,
                BrandName = item.BrandName,
                ArabicName = item.ArabicName,
                BaseUnitCost = item.BaseUnitCost
            };

            foreach (var unit in item.Units.OrderBy(x => x.Factor).ThenBy(x => x.UnitArabicName))
            {
                row.UnitOptions.Add(new UnitOptionViewModel
                {
                    UnitId = unit.UnitId,
                    DisplayName = unit.UnitArabicName,
                    Factor = unit.Factor,
                    Barcode1 = unit.Barcode1,
                    Price1 = unit.Price1,
                    Price2 = unit.Price2,
                    Price3 = unit.Price3,
                    AllBarcodes = unit.GetBarcodes().ToList()
                });
            }

            // Assigning through the property copies that unit's barcode and prices into the row
            // and leaves it unmodified.
            row.SelectedUnit = row.UnitOptions.FirstOrDefault(unit => item.Units.Any(original => original.UnitId == unit.UnitId && original.IsDefault))
                               ?? row.UnitOptions.FirstOrDefault();

            return row;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns false without raising PropertyChanged when the value is equal. The event carries
        /// the calling property's name.
        /// </summary>
        private bool SetField<T>(ref T storage, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A snapshot of one unit's values, taken when the row was built.
    /// </summary>
    public sealed class UnitOptionViewModel
    {
        public string UnitId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public decimal Factor { get; set; }
        public string Barcode1 { get; set; } = string.Empty;
        public decimal Price1 { get; set; }
        public decimal Price2 { get; set; }
        public decimal Price3 { get; set; }
        public List<string> AllBarcodes { get; set; } = [];
    }
}
