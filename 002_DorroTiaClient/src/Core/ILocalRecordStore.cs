/*
 * Abstracts loading and saving the whole LocalRecords set as one unit.
 */
namespace DorroTia.Client.Core;

public interface ILocalRecordStore
{
    LocalRecords Load();
    void Save(LocalRecords records);
}
