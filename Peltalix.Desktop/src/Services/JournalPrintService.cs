using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Prints a journal entry in its plain layout, on VoucherPrintService's page: header data, one row
/// per line and the totals. VoucherPrintService falls back to this when the entry has no source
/// voucher to print.
/// </summary>
public static class JournalPrintService
{
    /// <summary>
    /// A print mode of exactly "80mm" gives the narrow receipt layout; any other value gives A4. A
    /// blank voucher type prints as a daily journal entry.
    /// </summary>
    public static void Print(DailyJournalRecord record, string printMode)
    {
        var title = string.IsNullOrWhiteSpace(record.VoucherType) ? "قيد يومية" : record.VoucherType.Trim();
        var document = VoucherPrintService.CreateVoucherLikeDocument(title, printMode);
        var lines = record.Lines ?? new List<DailyJournalLineRecord>();

        VoucherPrintService.AddWeightedInfoRow(document,
            ("كود السند", VoucherPrintService.EmptyAsDash(record.VoucherCode), 1),
            ("كود القيد", VoucherPrintService.EmptyAsDash(record.EntryCode), 1));
        VoucherPrintService.AddWeightedInfoRow(document,
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd"), 1),
            ("مركز التكلفة", VoucherPrintService.EmptyAsDash(record.CostCenterName), 1));
        if (!string.IsNullOrWhiteSpace(record.RepresentativeName))
            VoucherPrintService.AddSingleInfoRow(document, "المندوب", record.RepresentativeName.Trim());
        if (!string.IsNullOrWhiteSpace(record.Notes))
            VoucherPrintService.AddSingleInfoRow(document, "ملاحظات", record.Notes.Trim());

        // The receipt is too narrow for the code and statement columns, so the account cell
        // carries the code in front of the name there.
        if (printMode == "80mm")
        {
            VoucherPrintService.AddLinesTable(document,
                new[] { "الحساب", "مدين", "دائن" },
                lines.Select(line => new[] { line.AccountDisplay, line.Debit.ToString("N2"), line.Credit.ToString("N2") }));
        }
        else
        {
            VoucherPrintService.AddLinesTable(document,
                new[] { "كود الحساب", "اسم الحساب", "البيان", "مدين", "دائن" },
                lines.Select(line => new[] { line.AccountCode, line.AccountName, line.Statement, line.Debit.ToString("N2"), line.Credit.ToString("N2") }));
        }

        // Totals are taken from the lines actually printed, not from the stored header totals.
        VoucherPrintService.AddTotalsTable(document,
            ("إجمالي المدين", lines.Sum(line => line.Debit).ToString("N2")),
            ("إجمالي الدائن", lines.Sum(line => line.Credit).ToString("N2")));

        VoucherPrintService.ShowPreview(document, $"{title} {record.VoucherCode}".Trim());
    }
}
