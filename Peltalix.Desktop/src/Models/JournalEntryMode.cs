namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Which kind of entry the journal entry screen edits.
    /// </summary>
    public enum JournalEntryMode
    {
        DailyJournal,
        ReceiptVoucher,
        PaymentVoucher
    }
}
