/*
 * Enums for how an executable path matched, a game's identity kind and a process's role, plus an
 * executable inspector bound by a DiscoveryBudget.
 */
using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Product.Recognition;

public enum GameExecutablePathMatch
{ ExactRelativePath, InstallationDescendantName }

public enum GameIdentityKind { CatalogProduct, UserSpecifiedApplication }

public enum GameProcessRole { Gameplay, Launcher, Auxiliary, Excluded }

public interface IFullCatalogExecutableInspector
{
    FullExecutableInspection Inspect(string path, DiscoveryBudget budget);
}
