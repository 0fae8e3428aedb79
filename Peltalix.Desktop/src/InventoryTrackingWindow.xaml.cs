/*
 * Lets the user enter tracking details (serial numbers, operation numbers with quantities, or
 * expiry dates with quantities) for one inventory line and checks that they add up to the line's
 * required quantity. The constructor stores the type and quantity, and LoadRows builds the grid's
 * columns and editable rows when the window has loaded. Edits flow back through the
 * TrackingEditorRow objects in _rows, which drive the running total. On a valid save, SavedEntries
 * is filled with records and DialogResult is set to true, so the caller reads SavedEntries only
 * after a true result.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class InventoryTrackingWindow : Window
{
    private readonly string _itemType;
    private readonly decimal _requiredQuantity;
    /// <summary>
    /// This collection is the grid's ItemsSource and the single source for the total and for
    /// validation.
    /// </summary>
    private readonly ObservableCollection<TrackingEditorRow> _rows = new();

    /// <summary>
    /// This is the output for the caller. It is cleared at the start of every save attempt, so a
    /// failed attempt leaves it empty.
    /// </summary>
    public List<BeginningInventoryTrackingRecord> SavedEntries { get; } = new();

    public InventoryTrackingWindow(
        string itemType,
        decimal requiredQuantity,
        IEnumerable<BeginningInventoryTrackingRecord>? existingEntries = null)
    {
        _itemType = itemType;
        _requiredQuantity = requiredQuantity;

        InitializeComponent();
        // Columns, hint text and rows are built when Loaded fires, not here.
        Loaded += (_, _) => LoadRows(existingEntries);
    }

    private void LoadRows(IEnumerable<BeginningInventoryTrackingRecord>? existingEntries)
    {
        WindowHeadingText.Text = $"تفاصيل {_itemType}";
        // The "0.##" format drops trailing zeros, so 12.50 shows as "12.5".
        QuantityTextBox.Text = _requiredQuantity.ToString("0.##");

        if (string.Equals(_itemType, "سيريال", StringComparison.OrdinalIgnoreCase))
        {
            HintTextBlock.Text = "يجب إدخال سيريال مستقل لكل قطعة. الكمية يجب أن تساوي عدد السيريالات.";
            TrackingDataGrid.Columns.Clear();
            TrackingDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "السيريال",
                Binding = new System.Windows.Data.Binding(nameof(TrackingEditorRow.SerialNumber)),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            });

            // One row is created per whole unit, and there is always at least one: a quantity of 3
            // gives 3 rows, 2.7 gives 2, and 0 gives 1.
            foreach (var seed in Enumerable.Range(0, Math.Max((int)_requiredQuantity, 1)))
            {
                // Existing serials fill the rows by position. Rows past the end of the existing
                // list get an empty serial, and existing entries beyond the row count are not
                // shown.
                var existing = existingEntries?.ToList() ?? [];
                _rows.Add(new TrackingEditorRow
                {
                    SerialNumber = existing.ElementAtOrDefault(seed)?.SerialNumber ?? string.Empty,
                    Quantity = 1,
                });
            }
        }
        else if (string.Equals(_itemType, "تشغيلي", StringComparison.OrdinalIgnoreCase))
        {
            HintTextBlock.Text = "أدخل أرقام التشغيل والكميات التابعة لها، ويجب أن يساوي مجموع الكميات كمية السطر.";
            TrackingDataGrid.Columns.Clear();
            TrackingDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "رقم التشغيل",
                Binding = new System.Windows.Data.Binding(nameof(TrackingEditorRow.OperationNumber)),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
            TrackingDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "الكمية",
                Binding = new System.Windows.Data.Binding(nameof(TrackingEditorRow.Quantity)),
                Width = 150,
            });

            // A null list seeds one row that carries the full required quantity. An empty but
            // non-null list produces no rows.
            foreach (var entry in existingEntries ?? [new BeginningInventoryTrackingRecord { Quantity = _requiredQuantity }])
            {
                _rows.Add(new TrackingEditorRow
                {
                    OperationNumber = entry.OperationNumber,
                    Quantity = entry.Quantity,
                });
            }
        }
        else
        {
            HintTextBlock.Text = "أدخل تواريخ الصلاحية والكميات التابعة لها، ويجب أن يساوي مجموع الكميات كمية السطر.";
            TrackingDataGrid.Columns.Clear();
            TrackingDataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "تاريخ الانتهاء",
                CellTemplate = (DataTemplate)FindResource("ExpiryDateTemplate"),
                CellEditingTemplate = (DataTemplate)FindResource("ExpiryDateEditTemplate"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
            TrackingDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "الكمية",
                Binding = new System.Windows.Data.Binding(nameof(TrackingEditorRow.Quantity)),
                Width = 150,
            });

            // With no existing entries, a single row holds the full quantity and expires today.
            foreach (var entry in existingEntries ?? [new BeginningInventoryTrackingRecord
                     {
                         Quantity = _requiredQuantity,
                         ExpiryDate = DateTime.Today,
                     }])
            {
                _rows.Add(new TrackingEditorRow
                {
                    ExpiryDate = entry.ExpiryDate ?? DateTime.Today,
                    Quantity = entry.Quantity,
                });
            }
        }

        foreach (var row in _rows)
        {
            // Each row present at load recalculates the total whenever any of its properties
            // changes.
            row.PropertyChanged += (_, _) => UpdateEnteredTotal();
        }

        TrackingDataGrid.ItemsSource = _rows;
        UpdateEnteredTotal();
    }

    private void TrackingDataGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // CellEditEnding fires before the edited value is written back to the row. Deferring
        // through the dispatcher makes the total read the committed value.
        Dispatcher.BeginInvoke(UpdateEnteredTotal);
    }

    private void UpdateEnteredTotal()
    {
        // For serials, each row counts as one unit, so the total is the row count and the Quantity
        // values are ignored.
        var total = string.Equals(_itemType, "سيريال", StringComparison.OrdinalIgnoreCase)
            ? (decimal)_rows.Count
            : _rows.Sum(row => row.Quantity);
        EnteredTotalTextBox.Text = total.ToString("0.##");
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing first stops repeated save attempts from appending duplicate records.
        SavedEntries.Clear();

        if (string.Equals(_itemType, "سيريال", StringComparison.OrdinalIgnoreCase))
        {
            if (_rows.Any(row => string.IsNullOrWhiteSpace(row.SerialNumber)))
            {
                System.Windows.MessageBox.Show("يجب إدخال كل السيريالات المطلوبة.", "تفاصيل التتبع", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Because the rows were seeded from the truncated quantity, this compares against the
            // same truncation. With a required quantity of 0, one row is seeded, so this check
            // rejects the save.
            if (_rows.Count != (int)_requiredQuantity)
            {
                System.Windows.MessageBox.Show("عدد السيريالات يجب أن يساوي كمية السطر.", "تفاصيل التتبع", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Every serial record carries a quantity of exactly 1, and the serial is trimmed of
            // surrounding whitespace.
            SavedEntries.AddRange(_rows.Select(row => new BeginningInventoryTrackingRecord
            {
                TrackingType = _itemType,
                SerialNumber = row.SerialNumber.Trim(),
                Quantity = 1m,
            }));
        }
        else if (string.Equals(_itemType, "تشغيلي", StringComparison.OrdinalIgnoreCase))
        {
            if (_rows.Any(row => string.IsNullOrWhiteSpace(row.OperationNumber) || row.Quantity <= 0))
            {
                System.Windows.MessageBox.Show("أدخل رقم التشغيل والكمية لكل سطر.", "تفاصيل التتبع", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Decimal equality is exact. For example, rows of 2 and 3 pass for a quantity of 5,
            // but rows of 2 and 2.9 do not.
            if (_rows.Sum(row => row.Quantity) != _requiredQuantity)
            {
                System.Windows.MessageBox.Show("مجموع كميات التشغيل يجب أن يساوي كمية السطر.", "تفاصيل التتبع", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SavedEntries.AddRange(_rows.Select(row => new BeginningInventoryTrackingRecord
            {
                TrackingType = _itemType,
                OperationNumber = row.OperationNumber.Trim(),
                Quantity = row.Quantity,
            }));
        }
        else
        {
            // A row can reach this point without a date if the editor clears it, even though every
            // row was loaded with a date.
            if (_rows.Any(row => row.ExpiryDate is null || row.Quantity <= 0))
            {
                System.Windows.MessageBox.Show("أدخل تاريخ الانتهاء والكمية لكل سطر.", "تفاصيل التتبع", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_rows.Sum(row => row.Quantity) != _requiredQuantity)
            {
                System.Windows.MessageBox.Show("مجموع كميات الصلاحيات يجب أن يساوي كمية السطر.", "تفاصيل التتبع", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SavedEntries.AddRange(_rows.Select(row => new BeginningInventoryTrackingRecord
            {
                TrackingType = _itemType,
                ExpiryDate = row.ExpiryDate,
                Quantity = row.Quantity,
            }));
        }

        // Setting DialogResult to true is how the caller learns that SavedEntries holds a
        // validated set.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Cancelling leaves DialogResult unset, so ShowDialog returns false.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
}
