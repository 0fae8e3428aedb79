/*
 * Fills a read-only view of one journal entry: its code, date and debit total in the header and
 * its lines in the grid.
 */
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class JournalEntryDetailsWindow : Window
{
    public JournalEntryDetailsWindow(DailyJournalRecord record)
    {
        InitializeComponent();

        Title                      = $"تفاصيل القيد {record.EntryCode}";
        TitleTextBlock.Text        = $"تفاصيل القيد {record.EntryCode}";
        // Blank codes and a default date show as "-".
        EntryCodeTextBlock.Text    = string.IsNullOrWhiteSpace(record.EntryCode) ? "-" : record.EntryCode;
        MovementDateTextBlock.Text = record.MovementDate == default
            ? "-"
            : record.MovementDate.ToString("yyyy-MM-dd");
        // Only the debit total is shown.
        TotalTextBlock.Text        = AccountingNumberFormatter.Format(record.TotalDebit);
        DetailsDataGrid.ItemsSource = record.Lines;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
