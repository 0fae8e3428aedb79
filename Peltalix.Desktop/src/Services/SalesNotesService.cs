/*
 * Keeps sales notes as one JSON list in the local data store. Each save or delete reloads the
 * whole list, changes it in memory and writes it all back, ordered by Arabic name and then English
 * name.
 */
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class SalesNotesService
{
    private const string FileName = "sales-notes.json";
    private readonly LocalDataStoreService _dataStore = new();

    public List<SalesNoteRecord> Load()
        => _dataStore.LoadList<SalesNoteRecord>(FileName)
            .OrderBy(item => item.ArabicName)
            .ThenBy(item => item.EnglishName)
            .ToList();

    public void Save(SalesNoteRecord record)
    {
        var items = Load();
        var index = items.FindIndex(item => item.Id == record.Id);
        if (index >= 0)
            items[index] = record;
        else
            items.Add(record);

        _dataStore.SaveList(FileName, items.OrderBy(item => item.ArabicName).ThenBy(item => item.EnglishName).ToList());
    }

    public void Delete(string id)
    {
        var items = Load();
        // Load already returned the list sorted, so removing items keeps that order without
        // sorting again.
        items.RemoveAll(item => item.Id == id);
        _dataStore.SaveList(FileName, items);
    }
}
