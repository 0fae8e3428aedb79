/*
 * Shows the sales price history of one item to one customer, built from invoices that are not
 * cancelled and count as sales invoices. RefreshScreen loads invoices, customers and items from
 * SalesInvoiceService into cached lists. Every later filter and report reads only those caches, so
 * new data appears only after a refresh. ApplyReport needs a customer and an item. It turns each
 * matching invoice line into a history row, fills the count and totals, and builds a three-row
 * summary of the last, highest and lowest price. The two combo boxes act as search boxes: typing
 * narrows their item lists, which are drawn from the same caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SalesPricesReportWindow : Window
{
    private readonly SalesInvoiceService _salesInvoiceService = new();
    private List<SalesInvoiceRecord> _invoices = new();
    private List<CustomerRecord> _customers = new();
    private List<BeginningInventoryItemLookup> _items = new();

    public SalesPricesReportWindow()
    {
        InitializeComponent();
        // The first load waits for Loaded. Filter_Changed also checks IsLoaded, so selection
        // events raised while the window is being built do not run the report.
        Loaded += SalesPricesReportWindow_Loaded;
    }

    private void SalesPricesReportWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RefreshScreen()
    {
        // A blank InvoiceType is treated as the sales invoice type, so untyped invoices are
        // included. Other types are compared case-insensitively. Results are ordered newest first
        // by movement date, then by added date and time.
        _invoices = _salesInvoiceService.LoadRecords()
            .Where(x => !x.IsCancelled && string.Equals(string.IsNullOrWhiteSpace(x.InvoiceType) ? "فاتورة مبيعات" : x.InvoiceType, "فاتورة مبيعات", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.MovementDate)
            .ThenByDescending(x => x.AddedDate)
            .ThenByDescending(x => x.AddedTime)
            .ToList();
        _customers = _salesInvoiceService.LoadCustomers();
        _items = _salesInvoiceService.LoadEligibleItems();

        CustomerComboBox.ItemsSource = _customers;
        ItemComboBox.ItemsSource = _items;
        // Resetting ItemsSource and the selections can raise SelectionChanged. When that happens
        // after load, ApplyReport finds no selection and only clears the report.
        CustomerComboBox.SelectedItem = null;
        CustomerComboBox.Text = string.Empty;
        ItemComboBox.SelectedItem = null;
        ItemComboBox.Text = string.Empty;

        ClearReport();
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyReport();
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            ApplyReport();
    }

    private void ApplyReport()
    {
        var customer = CustomerComboBox.SelectedItem as CustomerRecord;
        // An item can come from typed text that matches an item even when no list entry is
        // selected. A customer has no such fallback and must be selected.
        var item = ItemComboBox.SelectedItem as BeginningInventoryItemLookup
                   ?? ResolveItemFromText(ItemComboBox.Text);

        if (customer == null || item == null)
        {
            ClearReport();
            // When only the item is known, its name is still shown while the figures stay cleared.
            if (item != null)
                ItemNameButton.Content = item.ArabicName;
            return;
        }

        ItemNameButton.Content = item.ArabicName;

        // An invoice belongs to the customer either by Id or by a customer name equal to the
        // customer's Arabic name, ignoring case. Every matching line becomes one row, with line
        // Cost used as the price and Gross as the total. An invoice with two lines for the item
        // therefore gives two rows.
        var rows = _invoices
            .Where(invoice => invoice.CustomerId == customer.Id
                              || string.Equals(invoice.CustomerName, customer.ArabicName, StringComparison.OrdinalIgnoreCase))
            .SelectMany(invoice => invoice.Lines
                .Where(line => IsSameItem(line, item))
                .Select(line => new SalesPriceHistoryRow
                {
                    VoucherCode = invoice.VoucherCode,
                    MovementDateValue = invoice.MovementDate,
                    MovementDate = invoice.MovementDate.ToString("yyyy/MM/dd"),
                    QuantityValue = line.Quantity,
                    PriceValue = line.Cost,
                    TotalValue = line.Gross,
                    Quantity = AccountingNumberFormatter.Format(line.Quantity),
                    Price = AccountingNumberFormatter.Format(line.Cost),
                    Total = AccountingNumberFormatter.Format(line.Gross)
                }))
            .OrderByDescending(x => x.MovementDateValue)
            .ThenByDescending(x => x.VoucherCode)
            .ToList();

        DetailsDataGrid.ItemsSource = rows;
        // This counts matching lines, not invoices.
        PurchaseCountTextBlock.Text = rows.Count.ToString("N0");
        TotalQuantityTextBlock.Text = AccountingNumberFormatter.Format(rows.Sum(x => x.QuantityValue));
        TotalAmountTextBlock.Text = AccountingNumberFormatter.Format(rows.Sum(x => x.TotalValue));
        FooterTextBlock.Text = $"الإجماليات: عدد مرات الشراء {rows.Count:N0} - إجمالي الكمية {AccountingNumberFormatter.Format(rows.Sum(x => x.QuantityValue))} - إجمالي المبيعات {AccountingNumberFormatter.Format(rows.Sum(x => x.TotalValue))}";
        SummaryDataGrid.ItemsSource = BuildSummaryRows(rows);
    }

    private List<SalesPriceSummaryRow> BuildSummaryRows(List<SalesPriceHistoryRow> rows)
    {
        // With no rows, the three summary labels are still shown, each with "-" placeholders.
        if (rows.Count == 0)
        {
            return new List<SalesPriceSummaryRow>
            {
                EmptySummary("آخر سعر بيع"),
                EmptySummary("أعلى سعر بيع"),
                EmptySummary("أقل سعر بيع")
            };
        }

        // OrderBy in LINQ is a stable sort, so ties keep the incoming order. Example: prices 12,
        // 15 and 15, with the two 15s on different days, make "highest" the later 15.
        var last = rows.OrderByDescending(x => x.MovementDateValue).First();
        var highest = rows.OrderByDescending(x => x.PriceValue).ThenByDescending(x => x.MovementDateValue).First();
        var lowest = rows.OrderBy(x => x.PriceValue).ThenByDescending(x => x.MovementDateValue).First();

        return new List<SalesPriceSummaryRow>
        {
            FromHistory("آخر سعر بيع", last),
            FromHistory("أعلى سعر بيع", highest),
            FromHistory("أقل سعر بيع", lowest)
        };
    }

    private static SalesPriceSummaryRow FromHistory(string label, SalesPriceHistoryRow row)
    {
        return new SalesPriceSummaryRow
        {
            Label = label,
            Price = row.Price,
            VoucherCode = row.VoucherCode,
            MovementDate = row.MovementDate
        };
    }

    private static SalesPriceSummaryRow EmptySummary(string label)
    {
        return new SalesPriceSummaryRow
        {
            Label = label,
            Price = "-",
            VoucherCode = "-",
            MovementDate = "-"
        };
    }

    /// <summary>
    /// Returns the first cached item, in list order, whose display text, Arabic name, code or any
    /// barcode contains the text. Partial matches count, so an earlier partial match beats a later
    /// exact one.
    /// </summary>
    private BeginningInventoryItemLookup? ResolveItemFromText(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return _items.FirstOrDefault(item =>
            item.ToString().Contains(value, StringComparison.OrdinalIgnoreCase)
                || item.ArabicName.Contains(value, StringComparison.OrdinalIgnoreCase)
                || item.Code.Contains(value, StringComparison.OrdinalIgnoreCase)
                || item.AllBarcodes.Any(barcode => barcode.Contains(value, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Any one match is enough: the item id, or the line's code, barcode or Arabic name when that
    /// line field is not blank. Blank line fields are skipped so they do not match items by
    /// emptiness.
    /// </summary>
    private static bool IsSameItem(SalesInvoiceLineRecord line, BeginningInventoryItemLookup item)
    {
        return string.Equals(line.ItemId, item.ItemId, StringComparison.OrdinalIgnoreCase)
               || (!string.IsNullOrWhiteSpace(line.ItemCode)
                   && string.Equals(line.ItemCode, item.Code, StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(line.Barcode)
                   && item.AllBarcodes.Any(barcode => string.Equals(barcode, line.Barcode, StringComparison.OrdinalIgnoreCase)))
               || (!string.IsNullOrWhiteSpace(line.ArabicName)
                   && string.Equals(line.ArabicName, item.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    private void SearchableComboBox_DropDownOpened(object sender, EventArgs e)
    {
        if (sender is ComboBox comboBox)
            RefreshComboBoxItems(comboBox, comboBox.Text);
    }

    private void SearchableComboBox_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (sender is not ComboBox comboBox)
            return;

        // Navigation and confirm keys leave the list as it is, so the user can move through the
        // results and pick one without the list being rebuilt.
        if (e.Key is Key.Tab or Key.Enter or Key.Up or Key.Down or Key.Escape)
            return;

        RefreshComboBoxItems(comboBox, comboBox.Text);
        comboBox.IsDropDownOpen = true;

        // PART_EditableTextBox is the editable ComboBox's standard template part. Putting the
        // caret at the end lets further typing append to the search text.
        if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is TextBox textBox)
            textBox.CaretIndex = textBox.Text.Length;
    }

    /// <summary>
    /// Replaces ItemsSource with either the full cached list when the term is blank, or a new
    /// filtered list. Customers match on Arabic name, search code, account code or phone, with null
    /// fields treated as empty.
    /// </summary>
    private void RefreshComboBoxItems(ComboBox comboBox, string searchText)
    {
        var term = (searchText ?? string.Empty).Trim();

        if (comboBox == CustomerComboBox)
        {
            comboBox.ItemsSource = string.IsNullOrWhiteSpace(term)
                ? _customers
                : _customers.Where(customer => customer.ArabicName.Contains(term, StringComparison.OrdinalIgnoreCase)
                                               || (customer.SearchCode ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)
                                               || (customer.AccountCode ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)
                                               || (customer.Phone ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
            return;
        }

        if (comboBox == ItemComboBox)
        {
            comboBox.ItemsSource = string.IsNullOrWhiteSpace(term)
                ? _items
                : _items.Where(item => item.ToString().Contains(term, StringComparison.OrdinalIgnoreCase)
                                       || item.ArabicName.Contains(term, StringComparison.OrdinalIgnoreCase)
                                       || item.Code.Contains(term, StringComparison.OrdinalIgnoreCase)
                                       || item.AllBarcodes.Any(barcode => barcode.Contains(term, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }

    private void ClearReport()
    {
        ItemNameButton.Content = "اختر الصنف";
        PurchaseCountTextBlock.Text = "0";
        TotalQuantityTextBlock.Text = "0";
        TotalAmountTextBlock.Text = "0";
        FooterTextBlock.Text = "الإجماليات: عدد مرات الشراء 0 - إجمالي الكمية 0 - إجمالي المبيعات 0";
        // Passing an empty list reuses the placeholder summary rows from BuildSummaryRows.
        SummaryDataGrid.ItemsSource = BuildSummaryRows(new List<SalesPriceHistoryRow>());
        DetailsDataGrid.ItemsSource = new List<SalesPriceHistoryRow>();
    }
}

/// <summary>
/// Keeps raw values for sorting and summing alongside the formatted strings that the grid displays.
/// </summary>
public sealed class SalesPriceHistoryRow
{
    public DateTime MovementDateValue { get; set; }
    public decimal QuantityValue { get; set; }
    public decimal PriceValue { get; set; }
    public decimal TotalValue { get; set; }

    public string VoucherCode { get; set; } = string.Empty;
    public string MovementDate { get; set; } = string.Empty;
    public string Quantity { get; set; } = string.Empty;
    public string Price { get; set; } = string.Empty;
    public string Total { get; set; } = string.Empty;
}

/// <summary>
/// Holds display text only, copied from a history row's formatted fields or set to "-" when there
/// are no rows.
/// </summary>
public sealed class SalesPriceSummaryRow
{
    public string Label { get; set; } = string.Empty;
    public string Price { get; set; } = string.Empty;
    public string VoucherCode { get; set; } = string.Empty;
    public string MovementDate { get; set; } = string.Empty;
}
