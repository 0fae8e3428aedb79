using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Xunit;

namespace Peltalix.Tests;

/// <summary>
/// The statement rules that live outside the windows: which accounts' journal rows a customer,
/// supplier or cash statement reads, and the "تفاصيل السند" text of a statement row.
/// </summary>
public class StatementTests
{
    private static AccountingAccount Account(string id, string? parentId, string type) =>
        new() { Id = id, ParentId = parentId, AccountType = type, AccountCode = id, ArabicName = id };

    [Fact]
    public void StatementAccounts_AreTheSubAccountsBelowTheRootAtAnyDepth()
    {
        var accounts = new List<AccountingAccount>
        {
            // The root sits in a ParentId cycle with its own child; the walk must still end.
            Account("customers", "group", "رئيسي"),
            Account("group", "customers", "رئيسي"),
            Account("c1", "customers", "فرعي"),
            Account("c2", "group", "فرعي"),
            Account("region", "group", "رئيسي"),
            Account("c3", "region", "فرعي"),
            Account("other-root", null, "رئيسي"),
            Account("s1", "other-root", "فرعي")
        };

        var ids = StatementReportDataService.GetDescendantSubAccountIds(accounts, "customers");

        Assert.Equal(new[] { "c1", "c2", "c3" }, ids.OrderBy(id => id));
    }

    [Theory]
    // The row's own statement wins, trimmed.
    [InlineData("  تحصيل نقدي ", "ملاحظة", "تحصيل نقدي")]
    // Else the journal's notes.
    [InlineData("", " ملاحظة القيد ", "ملاحظة القيد")]
    // Else the journal's non-zero lines, each with its side and amount.
    [InlineData("", "", "صندوق: مدين 1,500.00 (دفعة) | العميل أحمد: دائن 1,500.00")]
    public void VoucherDetails_FallBackFromRowStatementToJournalNotesToJournalLines(string rowStatement, string notes, string expected)
    {
        var daily = new DailyJournalRecord
        {
            Notes = notes,
            VoucherType = "سند قبض",
            VoucherCode = "15",
            Lines =
            [
                new DailyJournalLineRecord { AccountName = "صندوق", Debit = 1500m, Statement = "دفعة" },
                new DailyJournalLineRecord { AccountName = "سطر فارغ" },
                new DailyJournalLineRecord { AccountName = "العميل أحمد", Credit = 1500m }
            ]
        };
        var row = new GeneralJournalRowRecord { Statement = rowStatement };

        Assert.Equal(expected, StatementReportDataService.BuildVoucherDetails(daily, row));
    }

    [Fact]
    public void VoucherDetails_WithNothingElse_NameTheVoucherTypeAndCode()
    {
        var emptyJournal = new DailyJournalRecord { VoucherType = "سند صرف", VoucherCode = "9" };

        Assert.Equal("سند صرف 9", StatementReportDataService.BuildVoucherDetails(emptyJournal, new GeneralJournalRowRecord()));
        Assert.Equal("مبيعات 40", StatementReportDataService.BuildVoucherDetails(
            null, new GeneralJournalRowRecord { VoucherType = "مبيعات", VoucherCode = "40" }));
    }
}
