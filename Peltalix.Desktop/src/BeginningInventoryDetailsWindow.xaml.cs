/*
 * Fills a read-only view of one saved beginning-inventory voucher, and from any grid row opens a
 * cost breakdown of that line. The constructor copies the record's header fields and totals into
 * text boxes once and binds the grid to the record's lines, so nothing here refreshes later. The
 * cost button reads its row's line from the row's DataContext, works out base-unit quantity and
 * cost from the line's factor, and passes one row of formatted text to
 * InventoryQuantityDetailsWindow as a modal dialog.
 */
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    /// <summary>
    /// Shows one beginning-inventory voucher read-only: its header, totals and lines, with the
    /// cost of each line in its own unit and in the base unit.
    /// </summary>
    public partial class BeginningInventoryDetailsWindow : Window
    {
        public BeginningInventoryDetailsWindow(BeginningInventoryRecord record)
        {
            InitializeComponent();

            TitleTextBlock.Text = $"تفاصيل أصناف بداية فترة - {record.VoucherCode}";
            VoucherCodeTextBox.Text = record.VoucherCode;
            EntryCodeTextBox.Text = record.EntryCode;
            MovementDateTextBox.Text = record.MovementDate.ToString("yyyy-MM-dd");
            StoreTextBox.Text = record.StoreAccountName;
            CostCenterTextBox.Text = record.CostCenterName;
            AddedByTextBox.Text = record.AddedBy;
            NotesTextBox.Text = record.Notes;
            ItemsCountTextBox.Text = record.ItemsCount.ToString();
            TotalQuantityTextBox.Text = AccountingNumberFormatter.Format(record.TotalQuantity);
            TotalCostTextBox.Text = AccountingNumberFormatter.Format(record.TotalCost);
            // A null Lines list binds an empty list, so the grid shows no rows instead of failing.
            LinesDataGrid.ItemsSource = record.Lines ?? new List<BeginningInventoryLineRecord>();
        }

        private void CostDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a grid row, so its DataContext is that row's line; any other
            // sender does nothing.
            if ((sender as FrameworkElement)?.DataContext is not BeginningInventoryLineRecord line)
                return;

            // Stock is held in base units: a line of 2 boxes of 12 at 24 each is 24 pieces at 2.
            // A factor of zero or less counts as 1.
            var factor = line.Factor <= 0 ? 1m : line.Factor;
            var baseQuantity = line.Quantity * factor;
            var columns = new[]
            {
                new InventoryQuantityDetailColumn { Header = "التكلفة للوحدة", BindingPath = nameof(BeginningInventoryCostDetailRow.Cost), Width = 150 },
                new InventoryQuantityDetailColumn { Header = "إجمالي التكلفة للوحدة", BindingPath = nameof(BeginningInventoryCostDetailRow.Total), Width = 170 },
                new InventoryQuantityDetailColumn { Header = "الكمية لأصغر وحدة", BindingPath = nameof(BeginningInventoryCostDetailRow.BaseQuantity), Width = 170 },
                new InventoryQuantityDetailColumn { Header = "التكلفة لأصغر وحدة", BindingPath = nameof(BeginningInventoryCostDetailRow.BaseCost), Width = 170 },
                new InventoryQuantityDetailColumn { Header = "إجمالي التكلفة لأصغر وحدة", BindingPath = nameof(BeginningInventoryCostDetailRow.BaseTotal), Width = 190 }
            };
            // Each value is formatted text, so the dialog shows these five figures exactly as
            // built here. With 3 units of factor 12 at cost 36, the base quantity is 36, the base
            // cost is 3 and the base total is 108.
            var rows = new[]
            {
                new BeginningInventoryCostDetailRow
                {
                    Cost = AccountingNumberFormatter.Format(line.Cost),
                    Total = AccountingNumberFormatter.Format(line.Total),
                    BaseQuantity = AccountingNumberFormatter.Format(baseQuantity),
                    BaseCost = AccountingNumberFormatter.Format(line.Cost / factor),
                    BaseTotal = AccountingNumberFormatter.Format(baseQuantity * (line.Cost / factor))
                }
            };
            // The dialog is owned by this window and blocks until it is closed.
            new InventoryQuantityDetailsWindow("تكلفة الصنف - " + line.DisplayArabicName, columns, rows, null) { Owner = this }.ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
