/*
 * Classifies catalog entries as a game, an app or unverified.
 */
namespace DorroTia.Client.Core;

public enum CatalogKind { Game, App, Unverified }
