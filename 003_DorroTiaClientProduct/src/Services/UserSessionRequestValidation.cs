/*
 * A request counts as access protection only with version 4, mode exactly "managed", and no
 * replication profile.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public static class UserSessionRequestValidation
{
    public static bool IsAccessProtectionRequest(string mode, int version, AccessReplicationProfile? profile)
        => version == 4
            && mode == "managed"
            && profile is null;
}
