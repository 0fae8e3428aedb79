namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Which master list the linked-entity screen shows; each list is tied to sub-accounts of the
    /// chart of accounts.
    /// </summary>
    public enum LinkedEntityMode
    {
        Stores,
        Suppliers,
        CashBanks,
        ExpenseTypes,
        Taxes,
        Employees,
        DeliveryApps
    }
}
