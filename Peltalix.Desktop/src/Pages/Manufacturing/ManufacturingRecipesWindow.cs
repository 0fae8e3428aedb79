/*
 * Lets the user define manufacturing recipes: a finished item with its unit and output quantity,
 * overhead figures, a list of material lines and an ordered list of steps. The constructor only
 * builds the layout. Data is loaded once the window's Loaded event fires, which fills the item
 * pickers, the saved-recipe list and a fresh form. Material and step lines collect in two
 * observable collections bound to their grids, and SaveRecipe copies them with the form fields
 * into a recipe record for the service. The _editing field carries a double-clicked recipe from
 * Edit into SaveRecipe, and Clear resets it so the next save creates a new recipe.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop.Pages.Manufacturing;

public sealed class ManufacturingRecipesWindow : Window
{
    /// <summary>
    /// Single service instance used for every load, save, delete and code lookup in this window.
    /// </summary>
    private readonly ManufacturingService _service = new();
    private readonly TextBox _code = ManufacturingUi.Input();
    private readonly TextBox _name = ManufacturingUi.Input();
    private readonly ComboBox _finishedItem = ManufacturingUi.Combo();
    private readonly ComboBox _finishedUnit = ManufacturingUi.Combo();
    private readonly TextBox _outputQty = ManufacturingUi.Input();
    private readonly TextBox _fixedOverhead = ManufacturingUi.Input();
    private readonly TextBox _overheadPercent = ManufacturingUi.Input();
    private readonly TextBox _notes = ManufacturingUi.Input();
    private readonly ComboBox _materialItem = ManufacturingUi.Combo();
    private readonly ComboBox _materialUnit = ManufacturingUi.Combo();
    private readonly TextBox _materialQty = ManufacturingUi.Input();
    private readonly TextBox _waste = ManufacturingUi.Input();
    private readonly TextBox _materialCost = ManufacturingUi.Input();
    private readonly TextBox _stepName = ManufacturingUi.Input();
    private readonly TextBox _stepMinutes = ManufacturingUi.Input();
    private readonly TextBox _stepCost = ManufacturingUi.Input();
    private readonly DataGrid _materialsGrid = new();
    private readonly DataGrid _stepsGrid = new();
    private readonly DataGrid _recipesGrid = new();
    /// <summary>
    /// Working material lines of the recipe being edited; the materials grid binds to this
    /// collection, so adding or removing here updates the grid at once.
    /// </summary>
    private readonly ObservableCollection<ManufacturingRecipeLineRecord> _materials = [];
    /// <summary>
    /// Working steps, bound to the steps grid the same way; each step's SortOrder comes from its
    /// position when added.
    /// </summary>
    private readonly ObservableCollection<ManufacturingStepRecord> _steps = [];
    /// <summary>
    /// Cached item list from the service, shared by both item pickers and used by Edit to find the
    /// finished item by Id.
    /// </summary>
    private List<ItemRecord> _items = [];
    /// <summary>
    /// Recipe currently loaded for editing, or null when the form describes a new recipe;
    /// SaveRecipe reuses this object rather than creating a new one.
    /// </summary>
    private ManufacturingRecipeRecord? _editing;

    public ManufacturingRecipesWindow()
    {
        ManufacturingUi.Prepare(this, "تركيبات التصنيع (BOM)", 1280, 830);

        var root = new DockPanel { Margin = new Thickness(16) };
        var header = ManufacturingUi.Header("تركيبات التصنيع (BOM)", "عرّف مكونات المنتج ومراحل التشغيل والهالك والتكاليف غير المباشرة");
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var grid = new Grid();
        // Star widths of 2.2 and 1 give the editor about 69 percent of the width (2.2 / 3.2) and
        // the recipe list the rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var editor = BuildEditor();
        Grid.SetColumn(editor, 0);
        grid.Children.Add(editor);
        var list = BuildList();
        Grid.SetColumn(list, 1);
        grid.Children.Add(list);
        root.Children.Add(grid);
        Content = root;
        // Loading is deferred to Loaded, so the service is not called until the window is shown.
        Loaded += (_, _) => LoadData();
    }

    private UIElement BuildEditor()
    {
        var form = new StackPanel();
        var top = new WrapPanel();
        top.Children.Add(ManufacturingUi.Field("كود التركيبة", _code, 120));
        top.Children.Add(ManufacturingUi.Field("اسم التركيبة", _name, 210));
        top.Children.Add(ManufacturingUi.Field("المنتج التام", _finishedItem, 240));
        top.Children.Add(ManufacturingUi.Field("وحدة الإنتاج", _finishedUnit, 160));
        top.Children.Add(ManufacturingUi.Field("كمية الناتج", _outputQty, 120));
        top.Children.Add(ManufacturingUi.Field("تكلفة ثابتة", _fixedOverhead, 120));
        top.Children.Add(ManufacturingUi.Field("تكلفة إضافية %", _overheadPercent, 120));
        top.Children.Add(ManufacturingUi.Field("ملاحظات", _notes, 240));
        form.Children.Add(ManufacturingUi.Card(top));

        var tabs = new TabControl { Margin = new Thickness(8) };
        tabs.Items.Add(new TabItem { Header = "الخامات", Content = BuildMaterialsTab() });
        tabs.Items.Add(new TabItem { Header = "مراحل التصنيع", Content = BuildStepsTab() });
        form.Children.Add(tabs);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        actions.Children.Add(ManufacturingUi.Action("حفظ التركيبة", SaveRecipe, width: 140));
        actions.Children.Add(ManufacturingUi.Action("جديد", (_, _) => Clear(), ManufacturingUi.Navy, 100));
        actions.Children.Add(ManufacturingUi.Action("حذف التركيبة", DeleteRecipe, ManufacturingUi.Red, 130));
        form.Children.Add(actions);
        return form;
    }

    private UIElement BuildMaterialsTab()
    {
        var panel = new DockPanel();
        var row = new WrapPanel();
        row.Children.Add(ManufacturingUi.Field("الخامة", _materialItem, 220));
        row.Children.Add(ManufacturingUi.Field("الوحدة", _materialUnit, 140));
        row.Children.Add(ManufacturingUi.Field("الكمية", _materialQty, 100));
        row.Children.Add(ManufacturingUi.Field("هالك %", _waste, 90));
        row.Children.Add(ManufacturingUi.Field("تكلفة الوحدة", _materialCost, 110));
        row.Children.Add(ManufacturingUi.Action("إضافة خامة", AddMaterial, ManufacturingUi.Navy, 120));
        DockPanel.SetDock(row, Dock.Top);
        panel.Children.Add(row);

        _materialsGrid.AutoGenerateColumns = false;
        _materialsGrid.CanUserAddRows = false;
        _materialsGrid.ItemsSource = _materials;
        _materialsGrid.Margin = new Thickness(5);
        _materialsGrid.Columns.Add(new DataGridTextColumn { Header = "الخامة", Binding = new Binding(nameof(ManufacturingRecipeLineRecord.ItemName)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _materialsGrid.Columns.Add(new DataGridTextColumn { Header = "الوحدة", Binding = new Binding(nameof(ManufacturingRecipeLineRecord.UnitName)) });
        _materialsGrid.Columns.Add(new DataGridTextColumn { Header = "الكمية", Binding = new Binding(nameof(ManufacturingRecipeLineRecord.Quantity)) });
        _materialsGrid.Columns.Add(new DataGridTextColumn { Header = "هالك %", Binding = new Binding(nameof(ManufacturingRecipeLineRecord.WastePercent)) });
        _materialsGrid.Columns.Add(new DataGridTextColumn { Header = "التكلفة", Binding = new Binding(nameof(ManufacturingRecipeLineRecord.UnitCost)) });
        // Template column that puts a delete button on every material row.
        var remove = new DataGridTemplateColumn { Header = "" };
        var factory = new FrameworkElementFactory(typeof(Button));
        factory.SetValue(ContentControl.ContentProperty, "حذف");
        factory.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) =>
        {
            // Inside a cell template, the button's DataContext is the row's line record, so the
            // click removes exactly that line from the bound collection.
            if (((Button)s).DataContext is ManufacturingRecipeLineRecord line)
                _materials.Remove(line);
        }));
        remove.CellTemplate = new DataTemplate { VisualTree = factory };
        _materialsGrid.Columns.Add(remove);
        panel.Children.Add(_materialsGrid);
        return panel;
    }

    private UIElement BuildStepsTab()
    {
        var panel = new DockPanel();
        var row = new WrapPanel();
        row.Children.Add(ManufacturingUi.Field("اسم المرحلة", _stepName, 220));
        row.Children.Add(ManufacturingUi.Field("الوقت المتوقع/دقيقة", _stepMinutes, 130));
        row.Children.Add(ManufacturingUi.Field("تكلفة المرحلة", _stepCost, 120));
        row.Children.Add(ManufacturingUi.Action("إضافة مرحلة", AddStep, ManufacturingUi.Navy, 120));
        DockPanel.SetDock(row, Dock.Top);
        panel.Children.Add(row);
        _stepsGrid.AutoGenerateColumns = false;
        _stepsGrid.CanUserAddRows = false;
        _stepsGrid.ItemsSource = _steps;
        // SortOrder is shown as the step number, matching the order in which steps were added.
        _stepsGrid.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new Binding(nameof(ManufacturingStepRecord.SortOrder)), Width = 55 });
        _stepsGrid.Columns.Add(new DataGridTextColumn { Header = "المرحلة", Binding = new Binding(nameof(ManufacturingStepRecord.Name)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _stepsGrid.Columns.Add(new DataGridTextColumn { Header = "الوقت", Binding = new Binding(nameof(ManufacturingStepRecord.EstimatedMinutes)) });
        _stepsGrid.Columns.Add(new DataGridTextColumn { Header = "التكلفة", Binding = new Binding(nameof(ManufacturingStepRecord.EstimatedCost)) });
        panel.Children.Add(_stepsGrid);
        return panel;
    }

    private UIElement BuildList()
    {
        var panel = new DockPanel();
        panel.Children.Add(new TextBlock { Text = "التركيبات المسجلة", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = ManufacturingUi.Navy, Margin = new Thickness(8) });
        _recipesGrid.AutoGenerateColumns = false;
        // The list is display-only; editing happens in the form after a double-click loads a
        // recipe.
        _recipesGrid.IsReadOnly = true;
        _recipesGrid.SelectionMode = DataGridSelectionMode.Single;
        _recipesGrid.Columns.Add(new DataGridTextColumn { Header = "الكود", Binding = new Binding(nameof(ManufacturingRecipeRecord.Code)), Width = 70 });
        _recipesGrid.Columns.Add(new DataGridTextColumn { Header = "التركيبة", Binding = new Binding(nameof(ManufacturingRecipeRecord.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _recipesGrid.Columns.Add(new DataGridTextColumn { Header = "المنتج", Binding = new Binding(nameof(ManufacturingRecipeRecord.FinishedItemName)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Only a double-click with a selected row opens a recipe; a double-click on an empty area
        // leaves the form unchanged.
        _recipesGrid.MouseDoubleClick += (_, _) =>
        {
            if (_recipesGrid.SelectedItem is ManufacturingRecipeRecord recipe) Edit(recipe);
        };
        DockPanel.SetDock(_recipesGrid, Dock.Bottom);
        panel.Children.Add(_recipesGrid);
        return ManufacturingUi.Card(panel);
    }

    private void LoadData()
    {
        _items = _service.LoadItems();
        // Both item pickers share the same cached list, so finished items and materials are chosen
        // from one set of items.
        _finishedItem.ItemsSource = _items;
        _finishedItem.DisplayMemberPath = nameof(ItemRecord.ArabicName);
        _materialItem.ItemsSource = _items;
        _materialItem.DisplayMemberPath = nameof(ItemRecord.ArabicName);
        // Changing the selected item reloads that picker's unit list, keeping each unit combo tied
        // to its own item combo.
        _finishedItem.SelectionChanged += (_, _) => LoadUnits(_finishedItem, _finishedUnit);
        _materialItem.SelectionChanged += (_, _) => LoadUnits(_materialItem, _materialUnit);
        _recipesGrid.ItemsSource = _service.LoadRecipes();
        // Clear fills the form with the next recipe code and default values once the lists are
        // ready.
        Clear();
    }

    private void LoadUnits(ComboBox itemCombo, ComboBox unitCombo)
    {
        // With no item selected, the unit list keeps its previous contents.
        if (itemCombo.SelectedItem is not ItemRecord item) return;
        // Units are sorted by ascending Factor and the first one is preselected, so for units with
        // factors 1 and 12 the factor-1 unit becomes the default.
        unitCombo.ItemsSource = item.Units.OrderBy(x => x.Factor).ToList();
        unitCombo.DisplayMemberPath = nameof(ItemUnitRecord.UnitArabicName);
        if (unitCombo.Items.Count > 0) unitCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Parses a box's text with decimal.TryParse and returns the fallback for empty or unparsable
    /// text; for example, "abc" gives 0, or 1 where the caller passes 1.
    /// </summary>
    private static decimal D(TextBox t, decimal fallback = 0) => decimal.TryParse(t.Text, out var v) ? v : fallback;

    private void AddMaterial(object s, RoutedEventArgs e)
    {
        // A line needs both an item and one of its units; otherwise a message is shown and nothing
        // is added.
        if (_materialItem.SelectedItem is not ItemRecord item || _materialUnit.SelectedItem is not ItemUnitRecord unit)
        {
            MessageBox.Show("اختر الخامة والوحدة."); return;
        }
        var qty = D(_materialQty);
        // Zero, negative or unparsable quantities are rejected, because D returns 0 for text it
        // cannot parse.
        if (qty <= 0) { MessageBox.Show("أدخل كمية صحيحة."); return; }
        _materials.Add(new ManufacturingRecipeLineRecord
        {
            ItemId = item.Id,
            ItemCode = item.Code,
            ItemName = item.ArabicName,
            UnitId = unit.UnitId,
            UnitName = unit.UnitArabicName,
            Factor = unit.Factor <= 0 ? 1m : unit.Factor,
            Quantity = qty,
            WastePercent = D(_waste),
            UnitCost = D(_materialCost, unit.Cost)
        });
        // After a successful add, the quantity box is cleared and waste is reset to "0"; item,
        // unit and cost stay for the next line.
        _materialQty.Text = "";
        _waste.Text = "0";
    }

    private void AddStep(object s, RoutedEventArgs e)
    {
        // Steps without a name are ignored silently, with no message.
        if (string.IsNullOrWhiteSpace(_stepName.Text)) return;
        _steps.Add(new ManufacturingStepRecord
        {
            SortOrder = _steps.Count + 1,
            Name = _stepName.Text.Trim(),
            EstimatedMinutes = D(_stepMinutes),
            EstimatedCost = D(_stepCost)
        });
        _stepName.Text = "";
        _stepMinutes.Text = "";
        _stepCost.Text = "";
    }

    private void SaveRecipe(object s, RoutedEventArgs e)
    {
        // A recipe needs a finished item, its unit and at least one material line; steps are
        // optional.
        if (_finishedItem.SelectedItem is not ItemRecord finished ||
            _finishedUnit.SelectedItem is not ItemUnitRecord finishedUnit ||
            _materials.Count == 0)
        {
            MessageBox.Show("اختر المنتج التام ووحدته وأضف خامة واحدة على الأقل.");
            return;
        }
        // When a recipe was loaded by Edit, the same object is updated, so the service receives
        // the existing record; otherwise a new record is built.
        var recipe = _editing ?? new ManufacturingRecipeRecord();
        recipe.Code = _code.Text.Trim();
        // An empty name falls back to the finished item's Arabic name.
        recipe.Name = string.IsNullOrWhiteSpace(_name.Text) ? finished.ArabicName : _name.Text.Trim();
        recipe.FinishedItemId = finished.Id;
        recipe.FinishedItemCode = finished.Code;
        recipe.FinishedItemName = finished.ArabicName;
        recipe.FinishedUnitId = finishedUnit.UnitId;
        recipe.FinishedUnitName = finishedUnit.UnitArabicName;
        // Same rule as for material lines: a non-positive factor is stored as 1.
        recipe.FinishedUnitFactor = finishedUnit.Factor <= 0 ? 1m : finishedUnit.Factor;
        // Output quantity defaults to 1 when the box is empty or unparsable; fixed overhead and
        // percent default to 0.
        recipe.OutputQuantity = D(_outputQty, 1);
        recipe.FixedOverhead = D(_fixedOverhead);
        recipe.OverheadPercent = D(_overheadPercent);
        recipe.Notes = _notes.Text;
        // ToList takes a snapshot of the lines, so later Clear calls on the working collections do
        // not empty the saved recipe's lists.
        recipe.Materials = _materials.ToList();
        // Steps are stored ordered by SortOrder whatever their order in the collection.
        recipe.Steps = _steps.OrderBy(x => x.SortOrder).ToList();
        _service.SaveRecipe(recipe);
        MessageBox.Show("تم حفظ تركيبة التصنيع بنجاح.");
        // The list is reloaded from the service after saving, and Clear sets _editing back to null
        // so the next save starts a new recipe.
        _recipesGrid.ItemsSource = _service.LoadRecipes();
        Clear();
    }

    private void DeleteRecipe(object s, RoutedEventArgs e)
    {
        // Deletes the recipe selected in the list; the service refuses one that an order uses.
        if (_recipesGrid.SelectedItem is not ManufacturingRecipeRecord recipe) { MessageBox.Show("اختر تركيبة من القائمة."); return; }
        // Anything other than Yes on the confirmation cancels the delete.
        if (MessageBox.Show("هل أنت متأكد من حذف التركيبة؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!_service.DeleteRecipe(recipe)) { MessageBox.Show("لا يمكن حذف التركيبة لأنها مستخدمة في أمر تصنيع."); return; }
        // After a successful delete the list is reloaded and the form reset, so a deleted recipe
        // cannot stay loaded in _editing.
        _recipesGrid.ItemsSource = _service.LoadRecipes();
        Clear();
    }

    /// <summary>
    /// Copies a saved recipe into the form and marks it as the record that SaveRecipe will update.
    /// </summary>
    private void Edit(ManufacturingRecipeRecord r)
    {
        _editing = r;
        _code.Text = r.Code;
        _name.Text = r.Name;
        // Selects the finished item by Id from the cached list, since the recipe holds its own
        // record rather than the instance shown in the combo.
        _finishedItem.SelectedItem = _items.FirstOrDefault(x => x.Id == r.FinishedItemId);
        // Unit choices are rebuilt for that item before the saved unit is matched by UnitId; if no
        // unit matches, the unit selection is cleared.
        LoadUnits(_finishedItem, _finishedUnit);
        _finishedUnit.SelectedItem = (_finishedUnit.ItemsSource as IEnumerable<ItemUnitRecord>)?.FirstOrDefault(x => x.UnitId == r.FinishedUnitId);
        _outputQty.Text = r.OutputQuantity.ToString();
        _fixedOverhead.Text = r.FixedOverhead.ToString();
        _overheadPercent.Text = r.OverheadPercent.ToString();
        _notes.Text = r.Notes;
        // The working collections are refilled from the recipe's lists, and the bound grids show
        // them at once.
        _materials.Clear();
        foreach (var row in r.Materials) _materials.Add(row);
        _steps.Clear();
        foreach (var row in r.Steps) _steps.Add(row);
    }

    /// <summary>
    /// Resets the form for a new recipe: _editing is cleared, the next code comes from the service,
    /// and the numeric boxes get their defaults of 1 for output and 0 for overheads.
    /// </summary>
    private void Clear()
    {
        _editing = null;
        _code.Text = _service.NextRecipeCode();
        _name.Text = "";
        _outputQty.Text = "1";
        _fixedOverhead.Text = "0";
        _overheadPercent.Text = "0";
        _notes.Text = "";
        // Material and step lines are emptied, but the selected finished item and unit remain
        // selected.
        _materials.Clear();
        _steps.Clear();
    }
}
