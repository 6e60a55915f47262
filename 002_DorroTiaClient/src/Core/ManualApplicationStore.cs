/*
 * Loads and saves a manual application list and names the signed and manual target modes.
 */
namespace DorroTia.Client.Core;

public interface IManualApplicationStore
{
    IReadOnlyList<string> Load();
    void Save(IReadOnlyList<string> applications);
}

public enum TargetMode { Signed, Manual }
