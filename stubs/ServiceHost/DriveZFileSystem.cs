// Stands in for the Windows disk that WindowsDiscoveryFileSystem reads the installations' folders from. The paths
// the service is given are in the Windows form, where / stands as Z:\ (the form ProcIdentityResolver gives the
// process images); this maps Z:\ back to / and reads through WindowsDiscoveryFileSystem.
using DorroTia.Client.Product.Discovery;

namespace DorroTia.Stubs.ServiceHost;

sealed class DriveZFileSystem : IDiscoveryFileSystem
{
    readonly WindowsDiscoveryFileSystem disk = new();

    public bool Exists(string path, bool directory, DiscoveryBudget budget) => disk.Exists(Local(path), directory, budget);

    public string ReadText(string path, DiscoveryBudget budget) => disk.ReadText(Local(path), budget);

    public IEnumerable<string> EnumerateNames(string directory, DiscoveryBudget budget) => disk.EnumerateNames(Local(directory), budget);

    static string Local(string path) =>
        path.StartsWith(@"Z:\", StringComparison.OrdinalIgnoreCase) ? "/" + path[3..].Replace('\\', '/') : path;
}
