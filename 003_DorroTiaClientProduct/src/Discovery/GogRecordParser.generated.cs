/*
 * Declares three enums used to classify GOG records: the role a task declares, the kind of an
 * installed task, and a product's relation to its root product. Each enum reserves zero for
 * Unknown.
 */
#nullable enable
#pragma warning disable CS1591

namespace DorroTia.Client.Product.Discovery
{
  public enum GogDeclaredTaskRole
  {
    Unknown = 0,
    Game = 1,
    Launcher = 2,
    Tool = 3,
    Document = 4,
    Other = 5,
    Updater = 6,
    Setup = 7,
    Auxiliary = 8,
  }
  public enum GogInstalledTaskKind
  {
    Unknown = 0,
    FileTask = 1,
    UrlTask = 2,
  }
  public enum GogProductRelation
  {
    Unknown = 0,
    RootProduct = 1,
    NonRootProduct = 2,
  }
}
