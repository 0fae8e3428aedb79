using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Reads the restaurant hall tables from the local data store, ordered by table number.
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
}
