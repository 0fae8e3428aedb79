namespace Peltalix.Desktop
{
    /// <summary>
    /// Which area a charts dashboard covers; the numeric value also seeds the sample figures.
    /// </summary>
    public enum ChartsDashboardKind
    {
        Accounts,
        Inventory,
        Purchases,
        Sales
    }
}
