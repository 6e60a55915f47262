/*
 * Defines membership states, including expiring-soon and grace, and catalog artwork kinds.
 */
namespace DorroTia.Client.Core;

public enum MembershipState { Unknown, None, Active, ExpiringSoon, Grace, Expired }
public enum CatalogArtworkKind { Cover, Icon }
