using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Keeps the hall's open table orders until they are finalized as invoices. Each order is written
/// or removed as a single row by its Id, so two points of sale working on different tables do not
/// overwrite each other.
/// </summary>
public sealed class RestaurantOpenOrdersService
{
    private const string FileName = "restaurant-open-orders.json";
    private readonly LocalDataStoreService _dataStore = new();

    public List<RestaurantOpenOrderRecord> Load()
        => _dataStore.LoadList<RestaurantOpenOrderRecord>(FileName)
            .OrderBy(item => item.OpenedAt)
            .ToList();

    /// <summary>
    /// Stamps UpdatedAt and inserts the order, or replaces the saved one with the same Id.
    /// </summary>
    public void Save(RestaurantOpenOrderRecord order)
    {
        order.UpdatedAt = DateTime.Now;
        _dataStore.UpsertItem(FileName, order);
    }

    public void Delete(string id)
    {
        // A blank id would resolve no key, so nothing is removed.
        if (string.IsNullOrWhiteSpace(id)) return;
        _dataStore.DeleteItem(FileName, new RestaurantOpenOrderRecord { Id = id });
    }
}
