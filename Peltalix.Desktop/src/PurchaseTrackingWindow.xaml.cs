/*
 * Edits the tracking details (expiry date, serial number or operation number, each with a
 * quantity) for one item against a required quantity, and returns validated records through
 * TrackingEntries. The constructor copies any existing entries into the observable row collection.
 * The Loaded handler binds that collection to the grid, subscribes to row changes, sets up columns
 * and seeds rows. Every add, delete or row edit recomputes the entered total. Save checks the rows
 * by tracking type, builds new records and sets DialogResult to true, so callers should read
 * TrackingEntries only after a true result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class PurchaseTrackingWindow : Window
{
    /// <summary>
    /// Holds the normalized type, which the title and hint switches and every TrackingTypeHelper
    /// check compare against.
    /// </summary>
    private readonly string _itemType;
    private readonly decimal _requiredQuantity;
    /// <summary>
    /// Each row in this collection has Row_PropertyChanged attached, either in the Loaded handler
    /// or in AddRowInternal. The delete handler detaches it before removal.
    /// </summary>
    private readonly ObservableCollection<TrackingEditorRow> _rows = new();

    /// <summary>
    /// Stays empty until a save succeeds. A type that is not serial, expiry or operation saves an
    /// empty list.
    /// </summary>
    public List<BeginningInventoryTrackingRecord> TrackingEntries { get; private set; } = new();

    public PurchaseTrackingWindow(string itemType, decimal requiredQuantity, IEnumerable<BeginningInventoryTrackingRecord>? existingEntries = null)
    {
        _itemType = TrackingTypeHelper.Normalize(itemType);
        _requiredQuantity = requiredQuantity;
        InitializeComponent();
        Loaded += PurchaseTrackingWindow_Loaded;

        if (existingEntries != null)
        {
            // A copied entry with zero or negative quantity is shown as 1 rather than 0.
            foreach (var row in existingEntries)
                _rows.Add(new TrackingEditorRow
                {
                    ExpiryDate = row.ExpiryDate,
                    SerialNumber = row.SerialNumber,
                    OperationNumber = row.OperationNumber,
                    Quantity = row.Quantity <= 0 ? 1m : row.Quantity
                });
        }
    }

    private void PurchaseTrackingWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Rows copied in the constructor are subscribed here. EnsureInitialRows runs afterwards
        // and adds rows only when none exist, so no row is subscribed twice.
        TrackingDataGrid.ItemsSource = _rows;
        foreach (var row in _rows)
            row.PropertyChanged += Row_PropertyChanged;

        ConfigureColumns();
        EnsureInitialRows();
        RefreshSummary();
    }

    private void ConfigureColumns()
    {
        // Only the three literal type names get a specific title and hint. Any other normalized
        // value falls to the generic text.
        WindowTitleText.Text = _itemType switch
        {
            "صلاحية" => "تتبع الصلاحية",
            "سيريال" => "تتبع السيريال",
            "تشغيلي" => "تتبع رقم التشغيل",
            _ => "تتبع الصنف"
        };
        WindowHintText.Text = _itemType switch
        {
            "صلاحية" => "أدخل تواريخ الصلاحية والكميات المطلوبة لكل تاريخ.",
            "سيريال" => "أدخل السيريالات المطلوبة بحيث يكون لكل قطعة سيريال مستقل.",
            "تشغيلي" => "أدخل أرقام التشغيل والكميات الخاصة بكل رقم.",
            _ => "أدخل بيانات التتبع المطلوبة للصنف الحالي."
        };
        SerialColumn.Visibility = TrackingTypeHelper.IsSerial(_itemType) ? Visibility.Visible : Visibility.Collapsed;
        OperationColumn.Visibility = TrackingTypeHelper.IsOperation(_itemType) ? Visibility.Visible : Visibility.Collapsed;
        ExpiryColumn.Visibility = TrackingTypeHelper.IsExpiry(_itemType) ? Visibility.Visible : Visibility.Collapsed;
        // The quantity column is hidden for serial tracking because each serial row stands for
        // exactly one piece.
        QuantityColumn.Visibility = TrackingTypeHelper.IsSerial(_itemType) ? Visibility.Collapsed : Visibility.Visible;
        RequiredQuantityText.Text = _requiredQuantity.ToString("N2");
    }

    private void EnsureInitialRows()
    {
        if (_rows.Count > 0)
            return;
        if (TrackingTypeHelper.IsSerial(_itemType))
        {
            // Required 2.5 rounds up to 3 serial rows. A required quantity of 0 or less still
            // yields one row.
            var count = Math.Max(1, (int)Math.Ceiling(_requiredQuantity));
            for (var i = 0; i < count; i++)
                AddRowInternal(new TrackingEditorRow { Quantity = 1m });
            return;
        }

        // A non-serial item starts with a single row that carries the whole required quantity, or
        // 1 when that quantity is not positive.
        AddRowInternal(new TrackingEditorRow { Quantity = _requiredQuantity <= 0 ? 1m : _requiredQuantity });
    }

    private void AddRowButton_Click(object sender, RoutedEventArgs e)
    {
        // A manually added non-serial row starts at 0, which save rejects until a positive
        // quantity is entered.
        AddRowInternal(new TrackingEditorRow { Quantity = TrackingTypeHelper.IsSerial(_itemType) ? 1m : 0m });
    }

    private void AddRowInternal(TrackingEditorRow row)
    {
        row.PropertyChanged += Row_PropertyChanged;
        _rows.Add(row);
        RefreshSummary();
    }

    private void DeleteRowButton_Click(object sender, RoutedEventArgs e)
    {
        // The delete button sits inside a grid row, so its DataContext is the row to remove. Any
        // other sender is ignored.
        if (sender is not FrameworkElement { DataContext: TrackingEditorRow row })
            return;

        // Detaching first means the removed row can no longer trigger summary refreshes.
        row.PropertyChanged -= Row_PropertyChanged;
        _rows.Remove(row);
        RefreshSummary();
    }

    private void Row_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        // Serial tracking counts rows and ignores Quantity. Other types add the quantities, so
        // rows of 2 and 3.5 show 5.50.
        var enteredQuantity = TrackingTypeHelper.IsSerial(_itemType)
            ? _rows.Count
            : _rows.Sum(x => x.Quantity);
        EnteredQuantityText.Text = enteredQuantity.ToString("N2");
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
        {
            MessageBox.Show("أدخل بيانات التتبع أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (TrackingTypeHelper.IsSerial(_itemType))
        {
            if (_rows.Any(x => string.IsNullOrWhiteSpace(x.SerialNumber)))
            {
                MessageBox.Show("أدخل كل السيريالات المطلوبة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The serial count must equal the same rounded-up figure EnsureInitialRows uses: 2.5
            // required needs exactly 3 serials.
            if (_rows.Count != Math.Max(1, (int)Math.Ceiling(_requiredQuantity)))
            {
                MessageBox.Show("عدد السيريالات يجب أن يساوي عدد القطع المطلوبة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Serial numbers are trimmed and every record gets quantity 1, whatever the row held.
            TrackingEntries = _rows.Select(x => new BeginningInventoryTrackingRecord
            {
                TrackingType = "سيريال",
                SerialNumber = x.SerialNumber.Trim(),
                Quantity = 1m
            }).ToList();
        }
        else if (TrackingTypeHelper.IsExpiry(_itemType))
        {
            if (_rows.Any(x => !x.ExpiryDate.HasValue || x.Quantity <= 0))
            {
                MessageBox.Show("أدخل تواريخ الصلاحية والكميات بشكل صحيح.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The sum must match within 0.0001. With 10 required, rows of 4 and 6 pass, while 4
            // and 5.5 fail.
            if (Math.Abs(_rows.Sum(x => x.Quantity) - _requiredQuantity) > 0.0001m)
            {
                MessageBox.Show("مجموع كميات الصلاحية يجب أن يساوي الكمية المطلوبة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TrackingEntries = _rows.Select(x => new BeginningInventoryTrackingRecord
            {
                TrackingType = "صلاحية",
                ExpiryDate = x.ExpiryDate,
                Quantity = x.Quantity
            }).ToList();
        }
        else if (TrackingTypeHelper.IsOperation(_itemType))
        {
            if (_rows.Any(x => string.IsNullOrWhiteSpace(x.OperationNumber) || x.Quantity <= 0))
            {
                MessageBox.Show("أدخل أرقام التشغيل والكميات بشكل صحيح.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (Math.Abs(_rows.Sum(x => x.Quantity) - _requiredQuantity) > 0.0001m)
            {
                MessageBox.Show("مجموع كميات التشغيل يجب أن يساوي الكمية المطلوبة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TrackingEntries = _rows.Select(x => new BeginningInventoryTrackingRecord
            {
                TrackingType = "تشغيلي",
                OperationNumber = x.OperationNumber.Trim(),
                Quantity = x.Quantity
            }).ToList();
        }
        else
        {
            // Untracked types skip all validation and save no records.
            TrackingEntries = new List<BeginningInventoryTrackingRecord>();
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing without setting DialogResult leaves TrackingEntries as it was.
        Close();
    }
}
