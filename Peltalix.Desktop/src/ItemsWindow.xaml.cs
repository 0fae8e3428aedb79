/*
 * Edits one item card through the form's fields, a units grid and a bundle components grid. The
 * Loaded handler loads every lookup, then either starts a new item from defaults or shows the item
 * found by id. ShowItem copies an ItemRecord into the controls and row objects, and
 * SaveButton_Click copies them back onto the same _item instance. It checks the result with
 * ItemCardRules and the service's barcode lookup, saves it, and then saves any opening stock as a
 * separate voucher. _allItems feeds code numbering, validation, component lookup and the component
 * picker. The quick-add buttons write new groups, brands and units straight to the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    /// <summary>
    /// The item card editor. Without an item id it adds new items (the screen إضافة الأصناف) and
    /// stays open for the next one after each save; with an id, as the items table opens it, it
    /// edits that item and closes with a true result once saved.
    /// </summary>
    public partial class ItemsWindow : Window
    {
        /// <summary>
        /// Caption for every message box this window shows.
        /// </summary>
        private const string WindowCaption = "الأصناف";

        /// <summary>
        /// The item types of the default data settings, then the two variant types the items table
        /// filters on.
        /// </summary>
        private static readonly string[] ItemTypes =
        {
            "تام", "خدمة", "خام", ItemCardRules.BundleItemType, TrackingTypeHelper.Serial, TrackingTypeHelper.Expiry,
            "إضافات", TrackingTypeHelper.Operation, TrackingTypeHelper.VariantOne, TrackingTypeHelper.VariantTwo
        };

        private readonly ProductInventoryLookupService _service = new();
        /// <summary>
        /// Null means add mode; it decides the titles, the opening-stock panel, and what happens
        /// after a save.
        /// </summary>
        private readonly string? _itemId;
        /// <summary>
        /// Grid rows are editable copies; unit records are rebuilt from them only on save.
        /// </summary>
        private readonly ObservableCollection<ItemUnitRow> _unitRows = new();
        /// <summary>
        /// Component rows, turned into records only on save and only for a bundle type.
        /// </summary>
        private readonly ObservableCollection<BundleComponentRow> _componentRows = new();
        /// <summary>
        /// Cached catalogue, reloaded after each save in add mode so the next code and the
        /// validation see the item just added.
        /// </summary>
        private List<ItemRecord> _allItems = new();
        private List<ProductGroupRecord> _groups = new();
        private List<BrandRecord> _brands = new();
        /// <summary>
        /// The record being shown; save overwrites its fields in place, so an edited item keeps its
        /// id and any fields the form does not show.
        /// </summary>
        private ItemRecord _item = new();

        /// <summary>
        /// A public collection, so the unit column can bind to it; AddMeasurementUnitButton_Click
        /// appends to it.
        /// </summary>
        public ObservableCollection<MeasurementUnitRecord> MeasurementUnits { get; } = new();

        public ItemsWindow(string? itemId = null)
        {
            InitializeComponent();
            // A blank id is treated as add mode, the same as no id.
            _itemId = string.IsNullOrWhiteSpace(itemId) ? null : itemId;
            // The unit column's combo boxes read MeasurementUnits through the window's DataContext.
            DataContext = this;
            UnitsDataGrid.ItemsSource = _unitRows;
            ComponentsDataGrid.ItemsSource = _componentRows;
            // Loading happens in Loaded, where a failure can show a message and close the window.
            Loaded += ItemsWindow_Loaded;
        }

        private void ItemsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Items load first because StartNewItem numbers from them and ShowItem resolves
                // components against them; units load before StartNewItem checks the default unit.
                _allItems = _service.LoadItems();
                foreach (var unit in _service.LoadUnits())
                    MeasurementUnits.Add(unit);
                LoadGroups(null);
                LoadBrands(null);
                // Both variant pickers share one list.
                var variants = _service.LoadVariants();
                Variant1ComboBox.ItemsSource = variants;
                Variant2ComboBox.ItemsSource = variants;
                TaxComboBox.ItemsSource = new TaxesService().LoadTaxes();
                ApplyFieldVisibility();
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر تحميل بيانات الأصناف." + Environment.NewLine + ex.Message, WindowCaption, MessageBoxButton.OK, MessageBoxImage.Error);
                // Closing from Loaded ends the window before any item is shown.
                Close();
                return;
            }

            if (_itemId == null)
            {
                StartNewItem();
                return;
            }

            // Ids are compared without regard to case; an id not found warns and closes rather
            // than falling back to add mode.
            var item = _allItems.FirstOrDefault(x => string.Equals(x.Id, _itemId, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                MessageBox.Show("الصنف المطلوب غير موجود، ربما تم حذفه.", WindowCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            ShowItem(item);
        }

        /// <summary>
        /// Applies the items section of the field-visibility settings to the fields this window
        /// has; the barcodes of a unit share one column, so they are not hidden one by one.
        /// </summary>
        private void ApplyFieldVisibility()
        {
            // Read once at load; the opening-balance panel reads the settings again in ShowItem.
            var settings = new FieldVisibilitySettingsService().Load().Items;
            EnglishNameLabel.Visibility = GetFieldVisibility(settings.EnglishName);
            EnglishNameTextBox.Visibility = EnglishNameLabel.Visibility;
            SuggestedPriceColumn.Visibility = GetFieldVisibility(settings.SuggestedPrice);
            WeightColumn.Visibility = GetFieldVisibility(settings.Weight);
        }

        private static Visibility GetFieldVisibility(string? value)
            => FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;

        private void LoadGroups(string? selectedId)
        {
            // Ordered by sort order, then code; after a quick add, the new group is selected
            // through its id.
            _groups = _service.LoadGroups().OrderBy(x => x.SortOrder).ThenBy(x => x.Code).ToList();
            GroupComboBox.ItemsSource = _groups;
            // A null id clears the selection.
            GroupComboBox.SelectedValue = selectedId;
        }

        private void LoadBrands(string? selectedId)
        {
            // Brands keep the order the service returns.
            _brands = _service.LoadBrands();
            BrandComboBox.ItemsSource = _brands;
            BrandComboBox.SelectedValue = selectedId;
        }

        /// <summary>
        /// Fills the form for a new item from the inventory defaults of the default data settings.
        /// </summary>
        private void StartNewItem()
        {
            // Blank defaults fall back: the type to the first list entry, and the favourite and
            // show-in-sales choices to fixed values.
            var defaults = new DefaultDataSettingsService().Load().Inventory;
            var item = new ItemRecord
            {
                Code = _service.NextCode(_allItems.Select(x => x.Code)),
                ItemType = string.IsNullOrWhiteSpace(defaults.ItemType) ? ItemTypes[0] : defaults.ItemType,
                GroupId = defaults.GroupId,
                BrandId = defaults.BrandId,
                IsFavorite = string.IsNullOrWhiteSpace(defaults.FavoriteItem) ? "لا" : defaults.FavoriteItem,
                BaseUnitCost = defaults.SmallestUnitCost,
                CodingType = defaults.CodingType,
                ShowInSales = string.IsNullOrWhiteSpace(defaults.ShowInSales) ? "نعم" : defaults.ShowInSales,
                ButtonWidth = defaults.SalesButtonWidth,
                ButtonHeight = defaults.SalesButtonHeight,
                IsActive = true,
                Units = new List<ItemUnitRecord>
                {
                    new()
                    {
                        // The default unit is used only while it still exists.
                        UnitId = MeasurementUnits.Any(x => x.Id == defaults.UnitId) ? defaults.UnitId : string.Empty,
                        Factor = 1m
                    }
                }
            };

            ShowItem(item);
        }

        private void ShowItem(ItemRecord item)
        {
            _item = item;
            // The mode comes from the constructor id, not from the item, so after saving in add
            // mode the restarted form still shows as new.
            var isNew = _itemId == null;
            Title = isNew ? "إضافة الأصناف" : "تعديل صنف";
            WindowTitleText.Text = isNew ? "إضافة صنف جديد" : $"تعديل الصنف - {item.ArabicName}";
            // Opening stock is taken only when adding, and only where the items field shows it.
            OpeningBalancePanel.Visibility = isNew ? GetFieldVisibility(new FieldVisibilitySettingsService().Load().Items.OpeningBalanceWithItemAdd) : Visibility.Collapsed;
            OpeningQuantityTextBox.Clear();
            OpeningCostTextBox.Clear();

            CodeTextBox.Text = item.Code;
            // A saved type missing from the list (an older spelling) is offered too, so it is kept
            // unless the user picks another.
            var types = ItemTypes.ToList();
            // Example: a saved type outside ItemTypes is appended to this copy of the list, so it
            // can be selected and survives an untouched save.
            if (!string.IsNullOrWhiteSpace(item.ItemType) && !types.Contains(item.ItemType))
                types.Add(item.ItemType);
            ItemTypeComboBox.ItemsSource = types;
            ItemTypeComboBox.SelectedItem = string.IsNullOrWhiteSpace(item.ItemType) ? types[0] : item.ItemType;

            ArabicNameTextBox.Text = item.ArabicName;
            EnglishNameTextBox.Text = item.EnglishName;
            GroupComboBox.SelectedValue = item.GroupId;
            BrandComboBox.SelectedValue = item.BrandId;
            // Numbers are written through EnglishDigitsService.Culture with up to four decimals;
            // TryReadDecimal reads them back through the same service.
            BaseUnitCostTextBox.Text = item.BaseUnitCost.ToString("0.####", EnglishDigitsService.Culture);
            TaxComboBox.SelectedValue = item.DefaultTaxId;
            // When no tax matches the saved id, the tax is found by its saved name instead.
            if (TaxComboBox.SelectedItem == null && !string.IsNullOrWhiteSpace(item.DefaultTaxName))
                TaxComboBox.SelectedItem = TaxComboBox.Items.OfType<TaxRecord>().FirstOrDefault(x => x.ArabicName == item.DefaultTaxName);
            MinimumQtyTextBox.Text = item.MinimumQty.ToString("0.####", EnglishDigitsService.Culture);
            MaximumQtyTextBox.Text = item.MaximumQty.ToString("0.####", EnglishDigitsService.Culture);
            CodingTypeComboBox.Text = item.CodingType;
            GlobalCodeTextBox.Text = item.GlobalCode;
            // These combos hold ComboBoxItem entries; a value that matches none selects the first
            // entry.
            SelectComboItem(IsFavoriteComboBox, item.IsFavorite);
            SelectComboItem(ShowInSalesComboBox, item.ShowInSales);
            IsActiveCheckBox.IsChecked = item.IsActive;

            Variant1ComboBox.SelectedValue = item.Variant1Id;
            Variant2ComboBox.SelectedValue = item.Variant2Id;

            _unitRows.Clear();
            // Units are shown smallest factor first.
            foreach (var unit in item.Units.OrderBy(x => x.Factor))
                _unitRows.Add(ItemUnitRow.FromRecord(unit));

            _componentRows.Clear();
            foreach (var component in item.BundleComponents)
            {
                // A component whose item is gone still gets a one-unit list built from its saved
                // unit, so its unit cell is not blank.
                var componentItem = _allItems.FirstOrDefault(x => x.Id == component.ItemId);
                _componentRows.Add(new BundleComponentRow
                {
                    ItemId = component.ItemId,
                    ItemCode = component.ItemCode,
                    ItemName = component.ItemName,
                    Units = componentItem?.Units.OrderBy(x => x.Factor).ToList()
                        ?? new List<ItemUnitRecord> { new() { UnitId = component.UnitId, UnitArabicName = component.UnitName } },
                    UnitId = component.UnitId,
                    Quantity = component.Quantity,
                    UnitCost = component.UnitCost
                });
            }

            // Calories show at most two decimals, while the other quantities show up to four.
            CaloriesTextBox.Text = item.Calories.ToString("0.##", EnglishDigitsService.Culture);
            ButtonWidthTextBox.Text = item.ButtonWidth.ToString(EnglishDigitsService.Culture);
            ButtonHeightTextBox.Text = item.ButtonHeight.ToString(EnglishDigitsService.Culture);
            ButtonColorTextBox.Text = item.ButtonColor;
            ImagePathTextBox.Text = item.ImagePath;
            ExtraNotesTextBox.Text = item.ExtraNotes;

            UpdateTypePanels();
            // Each shown item opens on the first tab with the cursor in the Arabic name.
            MainTabControl.SelectedIndex = 0;
            ArabicNameTextBox.Focus();
        }

        private string SelectedItemType => ItemTypeComboBox.SelectedItem as string ?? string.Empty;

        private void ItemTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateTypePanels();

        /// <summary>
        /// Variants are chosen only for the variant types (the second only for two variants), and
        /// components only for a bundle item.
        /// </summary>
        private void UpdateTypePanels()
        {
            var type = SelectedItemType;
            // The variant pickers are only disabled, so their selections stay; SaveButton_Click
            // drops them for types that do not use them.
            VariantsPanel.IsEnabled = TrackingTypeHelper.IsVariant(type);
            Variant2ComboBox.IsEnabled = TrackingTypeHelper.IsVariantTwo(type);
            BundlePanel.IsEnabled = string.Equals(type, ItemCardRules.BundleItemType, StringComparison.OrdinalIgnoreCase);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Pending cell edits are committed first; otherwise a value still being typed would be
            // missing from the rows read below.
            UnitsDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ComponentsDataGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // Each failing read has already warned and focused its box, and || stops at the first
            // bad one.
            if (!TryReadDecimal(BaseUnitCostTextBox, "التكلفة لأصغر وحدة", out var baseUnitCost)
                || !TryReadDecimal(MinimumQtyTextBox, "الحد الأدنى", out var minimumQty)
                || !TryReadDecimal(MaximumQtyTextBox, "الحد الأقصى", out var maximumQty)
                || !TryReadDecimal(CaloriesTextBox, "السعرات الحرارية", out var calories)
                || !TryReadDecimal(ButtonWidthTextBox, "عرض الزر", out var buttonWidth)
                || !TryReadDecimal(ButtonHeightTextBox, "ارتفاع الزر", out var buttonHeight))
            {
                return;
            }

            var units = new List<ItemUnitRecord>();
            foreach (var row in _unitRows)
            {
                // Example: a row whose text splits into more than MaxBarcodesPerUnit barcodes
                // stops the save and switches to the units tab, index 1.
                var barcodes = ItemCardRules.SplitBarcodes(row.Barcodes);
                if (barcodes.Count > ItemCardRules.MaxBarcodesPerUnit)
                {
                    ShowWarning($"لا يمكن تسجيل أكثر من {ItemCardRules.MaxBarcodesPerUnit} باركود للوحدة الواحدة.");
                    MainTabControl.SelectedIndex = 1;
                    return;
                }

                // A unit id not in MeasurementUnits passes null, so the row keeps the code and
                // name it was shown with.
                units.Add(row.ToRecord(MeasurementUnits.FirstOrDefault(x => x.Id == row.UnitId), barcodes));
            }

            var item = _item;
            var type = SelectedItemType;
            var group = GroupComboBox.SelectedItem as ProductGroupRecord;
            var brand = BrandComboBox.SelectedItem as BrandRecord;
            var tax = TaxComboBox.SelectedItem as TaxRecord;
            // Variants are kept only for the matching types; any other type clears the ids and
            // names below.
            var variant1 = TrackingTypeHelper.IsVariant(type) ? Variant1ComboBox.SelectedItem as ItemVariantRecord : null;
            var variant2 = TrackingTypeHelper.IsVariantTwo(type) ? Variant2ComboBox.SelectedItem as ItemVariantRecord : null;
            var isBundle = string.Equals(type, ItemCardRules.BundleItemType, StringComparison.OrdinalIgnoreCase);

            item.Code = CodeTextBox.Text.Trim();
            item.ItemType = type;
            item.ArabicName = ArabicNameTextBox.Text.Trim();
            // A blank English name takes the Arabic one, as in the other catalogue screens.
            item.EnglishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? item.ArabicName : EnglishNameTextBox.Text.Trim();
            item.GroupId = group?.Id ?? string.Empty;
            item.GroupName = group?.ArabicName ?? string.Empty;
            item.BrandId = brand?.Id ?? string.Empty;
            item.BrandName = brand?.ArabicName ?? string.Empty;
            item.Variant1Id = variant1?.Id ?? string.Empty;
            item.Variant1Name = variant1?.ArabicName ?? string.Empty;
            item.Variant2Id = variant2?.Id ?? string.Empty;
            item.Variant2Name = variant2?.ArabicName ?? string.Empty;
            item.IsFavorite = GetSelectedComboValue(IsFavoriteComboBox, "لا");
            item.ShowInSales = GetSelectedComboValue(ShowInSalesComboBox, "نعم");
            item.CodingType = CodingTypeComboBox.Text.Trim();
            item.GlobalCode = GlobalCodeTextBox.Text.Trim();
            item.BaseUnitCost = baseUnitCost;
            item.MinimumQty = minimumQty;
            item.MaximumQty = maximumQty;
            item.DefaultTaxId = tax?.Id ?? string.Empty;
            item.DefaultTaxName = tax?.ArabicName ?? string.Empty;
            item.Calories = calories;
            item.ButtonWidth = (double)buttonWidth;
            item.ButtonHeight = (double)buttonHeight;
            item.ButtonColor = ButtonColorTextBox.Text.Trim();
            item.ImagePath = ImagePathTextBox.Text.Trim();
            item.ExtraNotes = ExtraNotesTextBox.Text.Trim();
            item.IsActive = IsActiveCheckBox.IsChecked == true;
            item.Units = units;
            // Components are cleared when the type is not a bundle, even if rows remain in the
            // grid.
            item.BundleComponents = isBundle
                ? _componentRows.Select(row => row.ToRecord()).ToList()
                : new List<BundleComponentRecord>();
            // Applied before validation, so the checks see the costs it sets.
            ItemCardRules.ApplyBaseUnitCost(item);

            // Validated against the whole catalogue; the first error is shown and nothing is
            // saved.
            var error = ItemCardRules.Validate(item, _allItems);
            if (error != null)
            {
                ShowWarning(error);
                return;
            }

            // Each barcode is checked in turn against other items, excluding this item's id, and
            // the first one found is named in the warning.
            var usedBarcode = units.SelectMany(unit => unit.GetBarcodes())
                .FirstOrDefault(barcode => _service.BarcodeExistsInOtherItem(barcode, item.Id));
            if (usedBarcode != null)
            {
                ShowWarning($"الباركود {usedBarcode} مسجل على صنف آخر.");
                MainTabControl.SelectedIndex = 1;
                return;
            }

            // Only a record that has no added date gets stamped, so editing keeps the original
            // stamp.
            if (string.IsNullOrWhiteSpace(item.AddedDate))
            {
                item.AddedDate = DateTime.Today.ToString("yyyy-MM-dd");
                item.AddedTime = DateTime.Now.ToString("HH:mm:ss");
                item.AddedBy = UserSessionService.CurrentUserName;
            }

            // Opening stock is prepared before the item is saved, so a bad number, a missing store
            // or a cancelled tracking editor stops the item save too.
            if (!TryPrepareOpeningBalance(item, out var openingBalance))
                return;

            try
            {
                // On failure the form stays filled, so the user can retry.
                _service.SaveItem(item);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر حفظ الصنف." + Environment.NewLine + ex.Message, WindowCaption, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The item is already saved here, so a failure is only reported and the flow
                // carries on as a saved item.
                if (openingBalance != null)
                    new BeginningInventoryService().Save(openingBalance);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تم حفظ الصنف وتعذر حفظ بداية الفترة." + Environment.NewLine + ex.Message, WindowCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // ComponentDispatcher.IsThreadModal tells whether a modal dialog is running; setting
            // DialogResult on a window not shown by ShowDialog throws, so Close is used then.
            if (_itemId != null)
            {
                // The items table opens the editor as a dialog and reloads on a true result.
                if (ComponentDispatcher.IsThreadModal)
                    DialogResult = true;
                else
                    Close();
                return;
            }

            MessageBox.Show("تم حفظ الصنف بنجاح.", WindowCaption, MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloaded so the next code and the duplicate checks include the item just saved.
            _allItems = _service.LoadItems();
            StartNewItem();
        }

        /// <summary>
        /// The opening stock typed with a new item, as a voucher for the default opening-balance
        /// store, a tracked item with its entries. False stops the save: a wrong number, no store,
        /// or a cancelled tracking editor. No quantity gives true and no voucher.
        /// </summary>
        private bool TryPrepareOpeningBalance(ItemRecord item, out BeginningInventoryRecord? record)
        {
            record = null;
            // Blank boxes read as 0, so no quantity means no voucher while the item save
            // continues.
            if (!TryReadDecimal(OpeningQuantityTextBox, "كمية بداية الفترة", out var quantity)
                || !TryReadDecimal(OpeningCostTextBox, "تكلفة بداية الفترة", out var cost))
                return false;
            if (quantity <= 0)
                return true;

            var beginningService = new BeginningInventoryService();
            // The store is chosen by the service from all store accounts, and none found stops the
            // save.
            var store = beginningService.FindOpeningBalanceStore(beginningService.LoadStoreAccounts());
            if (store == null)
            {
                ShowWarning("لا يوجد مخزن لبداية الفترة.");
                return false;
            }

            var tracking = new List<BeginningInventoryTrackingRecord>();
            if (TrackingTypeHelper.RequiresTracking(item.ItemType))
            {
                // Tracked types open the tracking editor for the typed quantity; null from it
                // means cancelled.
                var entries = BeginningInventoryWindow.EditOpeningTracking(this, MapToLookup(item), quantity, tracking);
                if (entries == null)
                    return false;
                tracking = entries;
            }

            // The voucher takes the item as saved, so its id and units match the stored item.
            record = beginningService.CreateItemOpeningBalance(item, store, quantity, cost, tracking);
            return true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void AddUnitRowButton_Click(object sender, RoutedEventArgs e)
        {
            // The next unit starts as a larger unit; the user sets how many base units it holds.
            var row = new ItemUnitRow { Factor = _unitRows.Count == 0 ? 1m : 2m };
            _unitRows.Add(row);
            UnitsDataGrid.SelectedItem = row;
            UnitsDataGrid.ScrollIntoView(row);
        }

        private void RemoveUnitRowButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ItemUnitRow row)
                _unitRows.Remove(row);
        }

        private void AddComponentButton_Click(object sender, RoutedEventArgs e)
        {
            // Any other item can be a component, a bundle included; the item itself cannot.
            var candidates = _allItems
                .Where(x => x.Id != _item.Id)
                .Select(MapToLookup)
                .OrderBy(x => x.Code)
                .ToList();

            var picker = new ItemPickerWindow(candidates) { Owner = this };
            if (picker.ShowDialog() != true || picker.SelectedItem is null)
                return;

            var picked = picker.SelectedItem;
            // An item already in the bundle is only highlighted, so each component appears once.
            var existing = _componentRows.FirstOrDefault(x => x.ItemId == picked.ItemId);
            if (existing != null)
            {
                ComponentsDataGrid.SelectedItem = existing;
                ComponentsDataGrid.ScrollIntoView(existing);
                return;
            }

            // A new row starts at quantity 1 in the picked item's default unit, with unit cost
            // left at 0.
            var row = new BundleComponentRow
            {
                ItemId = picked.ItemId,
                ItemCode = picked.Code,
                ItemName = picked.ArabicName,
                Units = picked.Units.OrderBy(x => x.Factor).ToList(),
                UnitId = picked.DefaultUnit?.UnitId ?? string.Empty,
                Quantity = 1m
            };
            _componentRows.Add(row);
            ComponentsDataGrid.SelectedItem = row;
            ComponentsDataGrid.ScrollIntoView(row);
        }

        private void RemoveComponentButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is BundleComponentRow row)
                _componentRows.Remove(row);
        }

        private void AddGroupButton_Click(object sender, RoutedEventArgs e)
        {
            // Every current group is offered as a possible parent.
            var parents = _groups.Select(x => new QuickAddOption { Id = x.Id, Name = x.ArabicName });
            var dialog = new LookupQuickAddWindow("إضافة مجموعة", "بدون مجموعة رئيسية", parents) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;

            // Groups are reloaded from the service rather than taken from _groups, and the whole
            // list is saved back with the new group appended.
            var groups = _service.LoadGroups();
            var parent = groups.FirstOrDefault(x => x.Id == dialog.ParentId);
            // The code is the next after the existing group codes, with 4 passed to NextCode; a
            // blank English name takes the Arabic one.
            var record = new ProductGroupRecord
            {
                Code = _service.NextCode(groups.Select(x => x.Code), 4),
                ArabicName = dialog.ArabicName,
                EnglishName = string.IsNullOrWhiteSpace(dialog.EnglishName) ? dialog.ArabicName : dialog.EnglishName,
                ParentGroupId = parent?.Id ?? string.Empty,
                ParentGroupName = parent?.ArabicName ?? string.Empty,
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            };
            groups.Add(record);
            _service.SaveGroups(groups);
            // Rebinding refreshes _groups and selects the new group through its id.
            LoadGroups(record.Id);
        }

        private void AddBrandButton_Click(object sender, RoutedEventArgs e)
        {
            // Brands have no parent, so the parent label is empty and no parent list is passed.
            var dialog = new LookupQuickAddWindow("إضافة ماركة", string.Empty) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;

            var brands = _service.LoadBrands();
            var record = new BrandRecord
            {
                Code = _service.NextCode(brands.Select(x => x.Code), 4),
                ArabicName = dialog.ArabicName,
                EnglishName = string.IsNullOrWhiteSpace(dialog.EnglishName) ? dialog.ArabicName : dialog.EnglishName,
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            };
            brands.Add(record);
            _service.SaveBrands(brands);
            // Rebinding selects the new brand through its id.
            LoadBrands(record.Id);
        }

        private void AddMeasurementUnitButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new LookupQuickAddWindow("إضافة وحدة قياس", string.Empty) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;

            // Units are reloaded from the service for numbering and saving, while MeasurementUnits
            // stays the bound list.
            var units = _service.LoadUnits();
            var record = new MeasurementUnitRecord
            {
                Code = _service.NextCode(units.Select(x => x.Code), 4),
                ArabicName = dialog.ArabicName,
                EnglishName = string.IsNullOrWhiteSpace(dialog.EnglishName) ? dialog.ArabicName : dialog.EnglishName,
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            };
            units.Add(record);
            _service.SaveUnits(units);
            // Added, not reloaded: clearing the list would blank the unit chosen on every row.
            MeasurementUnits.Add(record);
        }

        private void BrowseImageButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Image Files|*.png;*.jpg;*.jpeg;*.webp;*.bmp" };
            // The chosen file is copied by AppPathsService, and the path it returns is stored
            // instead of the original path.
            if (dialog.ShowDialog() == true)
                ImagePathTextBox.Text = AppPathsService.CopyImageToImagesFolder(dialog.FileName, "item");
        }

        /// <summary>
        /// A blank box reads as 0; other text must be a number (Arabic-Indic digits accepted).
        /// </summary>
        private bool TryReadDecimal(TextBox textBox, string label, out decimal value)
        {
            value = 0m;
            // Example: a blank box gives 0 and true; text that EnglishDigitsService cannot parse
            // warns, focuses the box and returns false.
            if (string.IsNullOrWhiteSpace(textBox.Text) || EnglishDigitsService.TryParseDecimal(textBox.Text, out value))
                return true;

            ShowWarning($"اكتب قيمة رقمية صحيحة في {label}.");
            textBox.Focus();
            return false;
        }

        private static void ShowWarning(string message)
            => MessageBox.Show(message, WindowCaption, MessageBoxButton.OK, MessageBoxImage.Warning);

        private static void SelectComboItem(ComboBox comboBox, string value)
        {
            // Matched on the item's string content, ignoring case.
            comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(x => string.Equals(x.Content as string, value, StringComparison.OrdinalIgnoreCase))
                ?? comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
        }

        /// <summary>
        /// The fallback is used when nothing, or an item without string content, is selected.
        /// </summary>
        private static string GetSelectedComboValue(ComboBox comboBox, string fallback)
            => comboBox.SelectedItem is ComboBoxItem { Content: string content } ? content : fallback;

        /// <summary>
        /// Builds the lookup shape that the picker and the tracking editor take; Units is the same
        /// list instance, not a copy.
        /// </summary>
        private static BeginningInventoryItemLookup MapToLookup(ItemRecord item) => new()
        {
            ItemId = item.Id,
            Code = item.Code,
            ArabicName = item.ArabicName,
            ItemType = item.ItemType,
            GroupId = item.GroupId,
            GroupName = item.GroupName,
            BrandId = item.BrandId,
            BrandName = item.BrandName,
            Variant1Id = item.Variant1Id,
            Variant1Name = item.Variant1Name,
            Variant2Id = item.Variant2Id,
            Variant2Name = item.Variant2Name,
            ImagePath = item.ImagePath,
            Units = item.Units
        };

        /// <summary>
        /// One row of the units grid; the barcodes of the unit's ten slots are edited as one text.
        /// </summary>
        public sealed class ItemUnitRow
        {
            public string UnitId { get; set; } = string.Empty;
            public string UnitCode { get; set; } = string.Empty;
            public string UnitArabicName { get; set; } = string.Empty;
            public decimal Factor { get; set; } = 1m;
            public bool IsDefault { get; set; }
            public decimal Price1 { get; set; }
            public decimal Price2 { get; set; }
            public decimal Price3 { get; set; }
            public decimal SuggestedPrice { get; set; }
            public decimal Weight { get; set; }
            /// <summary>
            /// Comma-separated barcode text, split again by ItemCardRules on save.
            /// </summary>
            public string Barcodes { get; set; } = string.Empty;

            /// <summary>
            /// Barcodes are joined with ", " into one editable text.
            /// </summary>
            public static ItemUnitRow FromRecord(ItemUnitRecord unit) => new()
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                UnitArabicName = unit.UnitArabicName,
                Factor = unit.Factor,
                IsDefault = unit.IsDefault,
                Price1 = unit.Price1,
                Price2 = unit.Price2,
                Price3 = unit.Price3,
                SuggestedPrice = unit.SuggestedPrice,
                Weight = unit.Weight,
                Barcodes = string.Join(", ", unit.GetBarcodes())
            };

            /// <summary>
            /// Code and name come from the chosen measurement unit; a unit no longer in the list
            /// keeps the code and name it was saved with.
            /// </summary>
            public ItemUnitRecord ToRecord(MeasurementUnitRecord? measurementUnit, IReadOnlyList<string> barcodes)
            {
                // UnitId guards against a null set through the grid binding.
                var record = new ItemUnitRecord
                {
                    UnitId = UnitId ?? string.Empty,
                    UnitCode = measurementUnit?.Code ?? UnitCode,
                    UnitArabicName = measurementUnit?.ArabicName ?? UnitArabicName,
                    Factor = Factor,
                    IsDefault = IsDefault,
                    Price1 = Price1,
                    Price2 = Price2,
                    Price3 = Price3,
                    SuggestedPrice = SuggestedPrice,
                    Weight = Weight
                };
                // ItemCardRules places the split barcodes into the record's barcode slots.
                ItemCardRules.SetBarcodes(record, barcodes);
                return record;
            }
        }

        /// <summary>
        /// One component of a bundle item, with the component's own units to choose from.
        /// </summary>
        public sealed class BundleComponentRow
        {
            public string ItemId { get; set; } = string.Empty;
            public string ItemCode { get; set; } = string.Empty;
            public string ItemName { get; set; } = string.Empty;
            /// <summary>
            /// The component item's own units, smallest factor first, which feed the row's unit
            /// picker.
            /// </summary>
            public List<ItemUnitRecord> Units { get; set; } = new();
            public string UnitId { get; set; } = string.Empty;
            public decimal Quantity { get; set; }
            public decimal UnitCost { get; set; }

            /// <summary>
            /// The unit name is looked up in Units by id; an id not in that list stores an empty
            /// name.
            /// </summary>
            public BundleComponentRecord ToRecord() => new()
            {
                ItemId = ItemId,
                ItemCode = ItemCode,
                ItemName = ItemName,
                UnitId = UnitId ?? string.Empty,
                UnitName = Units.FirstOrDefault(x => x.UnitId == UnitId)?.UnitArabicName ?? string.Empty,
                Quantity = Quantity,
                UnitCost = UnitCost
            };
        }
    }
}
