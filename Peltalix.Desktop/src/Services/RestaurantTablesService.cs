using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Keeps the restaurant hall tables in the local data store; they load ordered by table number.
/// </summary>
public sealed class RestaurantTablesService
{
    private const string FileName = "restaurant-tables.json";
    private readonly LocalDataStoreService _dataStore = new();

    public List<RestaurantTableRecord> Load()
        => _dataStore.LoadList<RestaurantTableRecord>(FileName)
            .OrderBy(item => item.TableNumber)
            .ThenBy(item => item.ArabicName)
            .ToList();

    /// <summary>
    /// Inserts the table, or replaces the saved one with the same Id.
    /// </summary>
    public void Save(RestaurantTableRecord table) => _dataStore.UpsertItem(FileName, table);

    public void Delete(string id)
    {
        // A blank id would resolve no key, so nothing is removed.
        if (string.IsNullOrWhiteSpace(id)) return;
        _dataStore.DeleteItem(FileName, new RestaurantTableRecord { Id = id });
    }
}
