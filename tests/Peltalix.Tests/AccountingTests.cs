/*
 * Tests two ChartOfAccountsService rules on hand-built account lists: which accounts may be
 * deleted, and how BuildTree nests them. Each test builds its list with the Account helper and
 * checks the service's answer directly.
 */
using System.Runtime.CompilerServices;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Xunit;

namespace Peltalix.Tests;

public class AccountingTests
{
    /// <summary>
    /// The service's constructor opens the database; the rules tested here work only on the account
    /// list they are given, so the instance is made without running it.
    /// </summary>
    private readonly ChartOfAccountsService _chart = (ChartOfAccountsService)RuntimeHelpers.GetUninitializedObject(typeof(ChartOfAccountsService));

    /// <summary>
    /// Builds a sub-account by default, using the id as its Arabic name; deleteState and type are
    /// set per case.
    /// </summary>
    private static AccountingAccount Account(string id, string code, string? parentId, int deleteState = 0, string type = "فرعي") =>
        new() { Id = id, AccountCode = code, ArabicName = id, ParentId = parentId, AccountType = type, DeleteState = deleteState };

    [Theory]
    [InlineData("free-store", true)]
    [InlineData("main-store", false)]
    [InlineData("group", false)]
    [InlineData("free-group", true)]
    public void CanDeleteAccount_RefusesFixedAndUsedAccountsAndAnyBranchHoldingOne(string accountId, bool expected)
    {
        // main-store is refused by its own deleteState 1, and group by the deleteState 2 of its
        // grandchild two levels down. free-store and free-group have only zero states in their
        // branch.
        var accounts = new List<AccountingAccount>
        {
            Account("stores", "10103", null, 1, "رئيسي"),
            Account("main-store", "1010301", "stores", deleteState: 1),
            Account("free-store", "1010302", "stores"),
            Account("used-store", "1010303", "stores", deleteState: 2),
            Account("group", "10104", null, type: "رئيسي"),
            Account("group-child", "1010401", "group"),
            Account("group-grandchild", "101040101", "group-child", deleteState: 2),
            Account("free-group", "10105", null, type: "رئيسي"),
            Account("free-group-child", "1010501", "free-group")
        };

        Assert.Equal(expected, _chart.CanDeleteAccount(accounts, accountId));
    }

    [Fact]
    public void BuildTree_NestsAccountsUnderTheirParentIdInCodeOrderAndLeavesOutOrphans()
    {
        // Rows are listed out of code order and a child comes before its parent; "lost" names a
        // parent id that is not in the list.
        var accounts = new List<AccountingAccount>
        {
            Account("expenses", "6", null, 1, "رئيسي"),
            Account("assets", "1", null, 1, "رئيسي"),
            Account("rent", "60202", "operating", 1),
            Account("operating", "602", "expenses", 1, "رئيسي"),
            Account("water", "60201", "operating"),
            Account("lost", "9901", "missing-parent")
        };

        var roots = _chart.BuildTree(accounts);

        // Roots are ordered by code, so "1" comes before "6" even though expenses is listed first.
        Assert.Equal(new[] { "1", "6" }, roots.Select(x => x.AccountCode));
        var operating = Assert.Single(roots[1].Children);
        Assert.Equal(new[] { "60201", "60202" }, operating.Children.Select(x => x.AccountCode));
        Assert.DoesNotContain(Flatten(roots), x => x.Id == "lost");
    }

    /// <summary>
    /// Depth-first, each node before its children, so the check on "lost" covers every depth.
    /// </summary>
    private static IEnumerable<AccountTreeItem> Flatten(IEnumerable<AccountTreeItem> nodes) =>
        nodes.SelectMany(node => Flatten(node.Children).Prepend(node));
}
