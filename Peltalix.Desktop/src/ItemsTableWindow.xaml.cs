/*
 * Shows item records in a filterable grid and sends each row's buttons to detail, edit, cost,
 * activation and delete dialogs. Loading fills three cached lists (items, groups, brands) on a
 * worker thread. After that, every filter change rebuilds the bound row collection from the cached
 * item list through ApplyCachedFilter, with no reload. The _isInitializing flag is raised while
 * controls are reset or data reloads, so change handlers fired by those resets do not filter
 * halfway through a load. Each finally block clears the flag and runs a single filter pass.
 * Dialogs that save through the service change the cached record in place and refilter, while a
 * confirmed full edit reloads the item list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class ItemsTableWindow : Window
    {
        /// <summary>
        /// Wraps one ItemRecord for a grid row. Every text, visibility and brush value is computed
        /// from the wrapped record each time it is read. PropertyChanged is raised only when a
        /// caller invokes NotifyChanged.
        /// </summary>
        public sealed class ItemTableRowViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            public ItemTableRowViewModel(ItemRecord item)
            {
                Item = item;
            }

            public ItemRecord Item { get; }

            public string Code => Item.Code ?? string.Empty;
            public string ItemType => Item.ItemType ?? string.Empty;
            public string ArabicName => Item.ArabicName ?? string.Empty;
            public string GroupName => Item.GroupName ?? string.Empty;
            public string BrandName => Item.BrandName ?? string.Empty;
    public string ActiveButtonText => Item.IsActive ? "نشط" : "غير نشط";
    /// <summary>
    /// Bundle and non-bundle visibilities are exact inverses of IsPopupType, so exactly one of the
    /// two badges is visible for any row.
    /// </summary>
    public Visibility BundleBadgeVisibility => IsPopupType ? Visibility.Visible : Visibility.Collapsed;
            public Visibility NonBundleBadgeVisibility => IsPopupType ? Visibility.Collapsed : Visibility.Visible;
            public Visibility TypeBadgeButtonVisibility => Visibility.Visible;
            /// <summary>
            /// Ordinal, case-insensitive match against three fixed type strings. These are the same
            /// three types for which ItemTypeBadgeButton_Click opens a window, so the two lists
            /// must be kept in step.
            /// </summary>
            private bool IsPopupType => string.Equals(Item.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Item.ItemType, "متغير واحد", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Item.ItemType, "متغيرين", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Hides delete for items that have transactions. DeleteItemButton_Click checks the
            /// same flag again before deleting.
            /// </summary>
            public Visibility DeleteButtonVisibility => Item.HasTransactions ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// Allocates a new brush on every read. Two specific item types get their own colour
            /// and every other type, including an empty one, falls to the last colour.
            /// </summary>
            public Brush TypeBadgeBrush
            {
                get
                {
                    if (string.Equals(Item.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DFF4E6"));
                    if (string.Equals(Item.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase))
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FDECC8"));
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EEF9"));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// CallerMemberName supplies the calling member's name when no argument is passed, so
            /// calling it from a property getter or setter announces that property.
            /// </summary>
            public void NotifyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        private readonly ProductInventoryLookupService _lookupService = new();
        /// <summary>
        /// Bound once as the grid's ItemsSource in the Loaded handler. It is cleared and refilled
        /// instead of replaced, so that binding stays valid.
        /// </summary>
        private readonly ObservableCollection<ItemTableRowViewModel> _rows = new();

        /// <summary>
        /// Raised during reset and reload work so that control change events fired by that work
        /// skip filtering. It also stops overlapping reloads.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Token source for the single pending search delay. It is cancelled and replaced on every
        /// keystroke.
        /// </summary>
        private CancellationTokenSource? _filterDebounceCts;
        private List<ItemRecord> _allItems = new();
        private List<ProductGroupRecord> _allGroups = new();
        private List<BrandRecord> _allBrands = new();
        /// <summary>
        /// Id picked through the item picker. While it is non-blank, the filter narrows the grid to
        /// that one item, and only RefreshButton_Click clears it.
        /// </summary>
        private string _selectedItemId = string.Empty;

        public ItemsTableWindow()
        {
            InitializeComponent();
            Loaded += ItemsTableWindow_Loaded;
        }

        /// <summary>
        /// The type and favourite combos are set to their first entry while the guard is up, so
        /// their change events do not filter. A load failure is reported in a message box, and the
        /// finally block still filters, so the grid then shows whatever the cached lists hold.
        /// </summary>
        private async void ItemsTableWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ItemsDataGrid.ItemsSource = _rows;

            _isInitializing = true;
            try
            {
                ItemTypeFilterComboBox.SelectedIndex = 0;
                FavoriteFilterComboBox.SelectedIndex = 0;

                await ReloadSourceDataAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر فتح جدول الأصناف." + Environment.NewLine + ex.Message,
                    "جدول الأصناف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                _isInitializing = false;
                ApplyCachedFilter();
            }
        }

        /// <summary>
        /// Runs the three service loads on the thread pool, then assigns the cached lists after the
        /// await. Groups are ordered by SortOrder then Code and brands by Code. Items are left
        /// unsorted because ApplyFilter orders them.
        /// </summary>
        private async Task ReloadSourceDataAsync()
        {
            var data = await Task.Run(() =>
            {
                var groups = _lookupService.LoadGroups()
                    .Where(x => x != null)
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.Code ?? string.Empty)
                    .ToList();

                var brands = _lookupService.LoadBrands()
                    .Where(x => x != null)
                    .OrderBy(x => x.Code ?? string.Empty)
                    .ToList();

                var items = _lookupService.LoadItems();

                return (groups, brands, items);
            });

            _allGroups = data.groups;
            _allBrands = data.brands;
            _allItems = data.items;

            // The current group and brand selections are read before the ItemsSource swap, because
            // replacing the source can drop the selection. They are set again afterwards, so a
            // selection survives a reload when its value is still in the new list.
            var previousGroup = GroupFilterComboBox.SelectedValue?.ToString();
            var previousBrand = BrandFilterComboBox.SelectedValue?.ToString();

            GroupFilterComboBox.ItemsSource = _allGroups;
            BrandFilterComboBox.ItemsSource = _allBrands;

            if (!string.IsNullOrWhiteSpace(previousGroup))
                GroupFilterComboBox.SelectedValue = previousGroup;

            if (!string.IsNullOrWhiteSpace(previousBrand))
                BrandFilterComboBox.SelectedValue = previousBrand;
        }

        /// <summary>
        /// Returns at once if a load is already running. Otherwise it clears the picked item,
        /// search text and all four filter combos before reloading, so the grid comes back
        /// unfiltered.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;

            _isInitializing = true;
            try
            {
                _selectedItemId = string.Empty;
                SelectedItemTextBox.Text = string.Empty;
                SearchTextBox.Text = string.Empty;
                ItemTypeFilterComboBox.SelectedIndex = 0;
                FavoriteFilterComboBox.SelectedIndex = 0;
                GroupFilterComboBox.SelectedIndex = -1;
                GroupFilterComboBox.Text = string.Empty;
                BrandFilterComboBox.SelectedIndex = -1;
                BrandFilterComboBox.Text = string.Empty;

                await ReloadSourceDataAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر تحديث جدول الأصناف." + Environment.NewLine + ex.Message,
                    "جدول الأصناف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                _isInitializing = false;
                ApplyCachedFilter();
            }
        }

        private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyCachedFilter();
        }

        /// <summary>
        /// Debounces typing. Each keystroke cancels the previous delay, so filtering runs only once
        /// the text has stayed unchanged for 120 ms. For example, if three characters are typed 50
        /// ms apart, the first two delays are cancelled and one filter pass runs 120 ms after the
        /// third.
        /// </summary>
        private async void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded || _isInitializing)
                return;

            // The previous source is cancelled before it is disposed, so its awaiting handler
            // wakes with a cancellation and does not filter.
            _filterDebounceCts?.Cancel();
            _filterDebounceCts?.Dispose();
            _filterDebounceCts = new CancellationTokenSource();

            var token = _filterDebounceCts.Token;

            try
            {
                // A cancelled delay throws TaskCanceledException, which the empty catch below
                // absorbs as the normal outcome of a superseded keystroke.
                await Task.Delay(120, token);
                if (!token.IsCancellationRequested)
                    ApplyCachedFilter();
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Shared change handler for the filter combos. It does nothing before the window has
        /// loaded or while a reset or reload holds the guard.
        /// </summary>
        private void FilterControl_Changed(object sender, EventArgs e)
        {
            if (!IsLoaded || _isInitializing)
                return;

            ApplyCachedFilter();
        }

        /// <summary>
        /// The picker receives every cached item ordered by Code, not just the filtered rows.
        /// Cancelling, or closing without a selection, leaves the current pick unchanged.
        /// </summary>
        private void PickItemButton_Click(object sender, RoutedEventArgs e)
        {
            var items = _allItems
                .Select(MapToLookup)
                .OrderBy(x => x.Code)
                .ToList();

            var dialog = new ItemPickerWindow(items)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true || dialog.SelectedItem == null)
                return;

            _selectedItemId = dialog.SelectedItem.ItemId;
            SelectedItemTextBox.Text = $"{dialog.SelectedItem.Code} - {dialog.SelectedItem.ArabicName}";
            ApplyCachedFilter();
        }

        /// <summary>
        /// Rebuilds the rows from the cached items. It also replaces null fields on the cached
        /// records themselves with empty strings or an empty unit list, so later dialogs, saves and
        /// export read non-null values. IsFavorite gets a fixed non-empty default, so an item
        /// without a value matches that value in the favourite filter.
        /// </summary>
        private void ApplyCachedFilter()
        {
            var filtered = ApplyFilter(_allItems).ToList();

            _rows.Clear();

            foreach (var item in filtered)
            {
                if (item == null)
                    continue;

                item.Code ??= string.Empty;
                item.ItemType ??= string.Empty;
                item.ArabicName ??= string.Empty;
                item.EnglishName ??= string.Empty;
                item.GroupId ??= string.Empty;
                item.GroupName ??= string.Empty;
                item.BrandId ??= string.Empty;
                item.BrandName ??= string.Empty;
                item.IsFavorite ??= "لا";
                item.CodingType ??= string.Empty;
                item.GlobalCode ??= string.Empty;
                item.ShowInSales ??= string.Empty;
                item.ExtraNotes ??= string.Empty;
                item.AddedDate ??= string.Empty;
                item.AddedTime ??= string.Empty;
                item.AddedBy ??= string.Empty;
                item.Units ??= new List<ItemUnitRecord>();
                _rows.Add(new ItemTableRowViewModel(item));
            }

            // The count shown is the number of rows left after filtering, not the size of the
            // cache.
            ItemsCountTextBox.Text = $"عدد الأصناف: {_rows.Count}";
        }

        /// <summary>
        /// Reads every control value once, then applies all conditions together, each compared
        /// ordinally and ignoring case. A blank value, or the catch-all entry text for type and
        /// favourite, means no restriction. Search matches a substring of the Arabic name, English
        /// name, code, or any non-blank barcode of any unit. For example, "12" matches code "A120"
        /// or barcode "991234". The result is lazy and ordered by code, and ApplyCachedFilter
        /// evaluates it with ToList.
        /// </summary>
        private IEnumerable<ItemRecord> ApplyFilter(IEnumerable<ItemRecord> source)
        {
            var search = SearchTextBox.Text.Trim();
            var selectedType = GetSelectedContent(ItemTypeFilterComboBox);
            var selectedFavorite = GetSelectedContent(FavoriteFilterComboBox);
            // With no selection, SelectedValue is null, which becomes an empty string and so
            // places no restriction on group or brand.
            var selectedGroupId = GroupFilterComboBox.SelectedValue?.ToString() ?? string.Empty;
            var selectedBrandId = BrandFilterComboBox.SelectedValue?.ToString() ?? string.Empty;

            return source
                .Where(item => item != null)
                .Where(item =>
                    string.IsNullOrWhiteSpace(_selectedItemId) ||
                    string.Equals(item.Id, _selectedItemId, StringComparison.OrdinalIgnoreCase))
                .Where(item =>
                    string.IsNullOrWhiteSpace(selectedType) ||
                    string.Equals(selectedType, "الكل", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.ItemType, selectedType, StringComparison.OrdinalIgnoreCase))
                .Where(item =>
                    string.IsNullOrWhiteSpace(selectedFavorite) ||
                    string.Equals(selectedFavorite, "الكل", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.IsFavorite, selectedFavorite, StringComparison.OrdinalIgnoreCase))
                .Where(item =>
                    string.IsNullOrWhiteSpace(selectedGroupId) ||
                    string.Equals(item.GroupId, selectedGroupId, StringComparison.OrdinalIgnoreCase))
                .Where(item =>
                    string.IsNullOrWhiteSpace(selectedBrandId) ||
                    string.Equals(item.BrandId, selectedBrandId, StringComparison.OrdinalIgnoreCase))
                .Where(item =>
                {
                    if (string.IsNullOrWhiteSpace(search))
                        return true;

                    return (item.ArabicName ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                           (item.EnglishName ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                           (item.Code ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                           (item.Units ?? Enumerable.Empty<ItemUnitRecord>())
                               .Where(unit => unit != null)
                               .Any(unit => GetUnitBarcodes(unit).Any(barcode => barcode.Contains(search, StringComparison.OrdinalIgnoreCase)));
                })
                .OrderBy(item => item.Code ?? string.Empty);
        }

        /// <summary>
        /// Each row button finds its row through the DataContext of the clicked element. The
        /// pattern check returns quietly when the sender is not bound to a row view model.
        /// </summary>
        private void UnitsDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not ItemTableRowViewModel row)
                return;

            var window = new ItemUnitsDetailsWindow(row.Item)
            {
                Owner = this
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Quantities and calories are formatted with N2, which gives two decimals and
        /// culture-specific digit grouping. Button size values use plain ToString.
        /// </summary>
        private void ItemDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not ItemTableRowViewModel row)
                return;

            var detailsItems = new List<(string Title, string Value)>
            {
                ("الاسم الإنجليزي", row.Item.EnglishName),
                ("نوع التكويد", row.Item.CodingType),
                ("الكود العالمي", row.Item.GlobalCode),
                ("صنف مفضل", row.Item.IsFavorite),
                ("إظهار في المبيعات", row.Item.ShowInSales),
                ("الحد الأدنى للوحدة الصغرى", row.Item.MinimumQty.ToString("N2")),
                ("الحد الأقصى للوحدة الصغرى", row.Item.MaximumQty.ToString("N2")),
                ("السعرات الحرارية", row.Item.Calories.ToString("N2")),
                ("عرض الزر", row.Item.ButtonWidth.ToString()),
                ("ارتفاع الزر", row.Item.ButtonHeight.ToString()),
                ("لون الزر", row.Item.ButtonColor),
                ("ملاحظات إضافية", row.Item.ExtraNotes),
                ("تاريخ الإضافة", row.Item.AddedDate),
                ("الوقت", row.Item.AddedTime),
                ("المستخدم", row.Item.AddedBy)
            };

            var window = new ItemDetailsWindow(row.Item.ArabicName, detailsItems)
            {
                Owner = this
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Opens the bundle components window for one type and a text preview of the variant names
        /// for the two variant types. Any other type does nothing.
        /// </summary>
        private void ItemTypeBadgeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not ItemTableRowViewModel row)
                return;

            if (string.Equals(row.Item.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
            {
                var window = new BundleComponentsDetailsWindow(row.Item)
                {
                    Owner = this
                };
                window.ShowDialog();
                return;
            }

            if (string.Equals(row.Item.ItemType, "متغير واحد", StringComparison.OrdinalIgnoreCase))
            {
                var messageWindow = new TextPreviewWindow(
                    "تفاصيل المتغير",
                    $"المتغير: {row.Item.Variant1Name}")
                {
                    Owner = this
                };
                messageWindow.ShowDialog();
                return;
            }

            if (string.Equals(row.Item.ItemType, "متغيرين", StringComparison.OrdinalIgnoreCase))
            {
                var messageWindow = new TextPreviewWindow(
                    "تفاصيل المتغيرات",
                    $"المتغير: {row.Item.Variant1Name}\nالمتغير الثاني: {row.Item.Variant2Name}")
                {
                    Owner = this
                };
                messageWindow.ShowDialog();
            }
        }

        private void EditItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not ItemTableRowViewModel row)
                return;

            // Opens the full item editor by Id. Only a true dialog result triggers a reload.
            var window = new ItemsWindow(row.Item.Id)
            {
                Owner = this
            };

            if (window.ShowDialog() == true)
            {
                // The reload is started without awaiting. ReloadAfterEditAsync reports its own
                // errors and returns early if another load holds the guard.
                _ = ReloadAfterEditAsync();
            }
        }

        private void EditCostButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not ItemTableRowViewModel row)
                return;

            var window = new EditItemCostWindow(row.Item)
            {
                Owner = this
            };

            if (window.ShowDialog() != true)
                return;

            // Looks up the cached record by Id instead of using the row's reference, then edits
            // that record.
            var latestItem = _allItems.FirstOrDefault(x => x.Id == row.Item.Id);
            if (latestItem == null)
                return;

            latestItem.BaseUnitCost = window.BaseUnitCost;

            foreach (var unit in latestItem.Units)
            {
                // Each unit's cost is the base cost times its factor, with factors below 1 raised
                // to 1. For example, base 2.50 with factor 12 gives 30.00, and with factor 0.5 or
                // 0 gives 2.50. Units is non-null here because ApplyCachedFilter filled it in for
                // every displayed item.
                unit.Cost = window.BaseUnitCost * Math.Max(unit.Factor, 1m);
            }

            // Saves first, then refilters, so the grid reflects the changed cached record.
            _lookupService.SaveItem(latestItem);
            ApplyCachedFilter();
        }

        private void DeleteItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not ItemTableRowViewModel row)
                return;

            // Checks HasTransactions again even though the button is hidden for such items, so a
            // delete is not attempted through this handler for them.
            if (row.Item.HasTransactions)
                return;

            var result = MessageBox.Show(
                $"هل أنت متأكد من حذف الصنف {row.Item.ArabicName}؟",
                "جدول الأصناف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            var latestItem = _allItems.FirstOrDefault(x => x.Id == row.Item.Id);
            if (latestItem == null)
                return;

            // The item is removed from the cache and the grid only when the service reports that
            // the delete succeeded.
            if (_lookupService.DeleteItem(latestItem))
            {
                _allItems.Remove(latestItem);
                ApplyCachedFilter();
            }
        }

        private void ItemActivationButton_Click(object sender, RoutedEventArgs e)
{
    if (sender is not FrameworkElement element || element.DataContext is not ItemTableRowViewModel row)
        return;

    // The dialog starts from the row's current name and active state. Only a confirmed result
    // writes SelectedIsActive back, saves, and refilters.
    var dialog = new ItemActivationWindow(row.Item.ArabicName, row.Item.IsActive)
    {
        Owner = this
    };

    if (dialog.ShowDialog() != true)
        return;

    var latestItem = _allItems.FirstOrDefault(x => x.Id == row.Item.Id);
    if (latestItem == null)
        return;

    latestItem.IsActive = dialog.SelectedIsActive;

    _lookupService.SaveItem(latestItem);
    ApplyCachedFilter();
}

        /// <summary>
        /// Reloads only the item list, leaving groups and brands as they are. The guard skips the
        /// reload if another load is running, and the finally block refilters even after an error.
        /// </summary>
        private async Task ReloadAfterEditAsync()
        {
            if (_isInitializing)
                return;

            _isInitializing = true;
            try
            {
                _allItems = await Task.Run(() => _lookupService.LoadItems());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر تحديث بيانات الأصناف." + Environment.NewLine + ex.Message,
                    "جدول الأصناف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                _isInitializing = false;
                ApplyCachedFilter();
            }
        }

        /// <summary>
        /// Copies an item into the picker's lookup shape, with empty-string defaults for null
        /// fields. Units holds a reference to the same list, not a copy.
        /// </summary>
        private static BeginningInventoryItemLookup MapToLookup(ItemRecord item)
        {
            return new BeginningInventoryItemLookup
            {
                ItemId = item.Id ?? string.Empty,
                Code = item.Code ?? string.Empty,
                ArabicName = item.ArabicName ?? string.Empty,
                ItemType = item.ItemType ?? string.Empty,
                GroupId = item.GroupId ?? string.Empty,
                GroupName = item.GroupName ?? string.Empty,
                BrandId = item.BrandId ?? string.Empty,
                BrandName = item.BrandName ?? string.Empty,
                ImagePath = item.ImagePath ?? string.Empty,
                Units = item.Units ?? new List<ItemUnitRecord>()
            };
        }

        /// <summary>
        /// Collects the ten barcode slots of a unit and drops blank ones, so an empty slot never
        /// matches a search.
        /// </summary>
        private static IEnumerable<string> GetUnitBarcodes(ItemUnitRecord unit)
        {
            return new[]
                {
                    unit.Barcode1, unit.Barcode2, unit.Barcode3, unit.Barcode4, unit.Barcode5,
                    unit.Barcode6, unit.Barcode7, unit.Barcode8, unit.Barcode9, unit.Barcode10
                }
                .Where(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Returns the content of a selected ComboBoxItem. For any other selection, or for no
        /// selection, it returns the combo's trimmed text.
        /// </summary>
        private static string GetSelectedContent(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? string.Empty;

            return comboBox.Text.Trim();
        }

        /// <summary>
        /// Exports only the rows currently shown, in their filtered order. Blank extra notes are
        /// written as "-", and all remaining fields are packed into one details column.
        /// </summary>
        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            ExcelExportService.Export(
                new[] { "الكود", "نوع الصنف", "الاسم العربي", "المجموعة", "الماركة",
                         "ملاحظات إضافية", "تفاصيل" },
                _rows.Select(r => new[]
                {
                    r.Code, r.ItemType, r.ArabicName, r.GroupName, r.BrandName,
                    string.IsNullOrWhiteSpace(r.Item.ExtraNotes) ? "-" : r.Item.ExtraNotes,
                    BuildDetailsForExport(r.Item)
                }),
                "الأصناف", "items");
        }

        /// <summary>
        /// Builds one pipe-separated line holding the same fields as the details dialog, with the
        /// same N2 formatting for quantities and calories. Button width and height are joined as
        /// width x height.
        /// </summary>
        private static string BuildDetailsForExport(ItemRecord item)
        {
            return $"الاسم الإنجليزي: {item.EnglishName} | نوع التكويد: {item.CodingType} | " +
                $"الكود العالمي: {item.GlobalCode} | صنف مفضل: {item.IsFavorite} | " +
                $"إظهار في المبيعات: {item.ShowInSales} | الحد الأدنى: {item.MinimumQty:N2} | " +
                $"الحد الأقصى: {item.MaximumQty:N2} | السعرات: {item.Calories:N2} | " +
                $"مقاس الزر: {item.ButtonWidth}x{item.ButtonHeight} | لون الزر: {item.ButtonColor} | " +
                $"ملاحظات إضافية: {item.ExtraNotes} | تاريخ الإضافة: {item.AddedDate} | الوقت: {item.AddedTime} | المستخدم: {item.AddedBy}";
        }
    }
}
