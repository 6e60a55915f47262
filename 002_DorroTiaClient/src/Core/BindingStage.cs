/*
 * Names four binding stages, from NotAdded through BoundNow.
 */
namespace DorroTia.Client.Core;

public enum BindingStage { NotAdded, NeedsDirectory, DirectoryConfirmed, BoundNow }
