/*
 * Declares prepare, destroy and status calls for a connection identity, and a default overload
 * that prepares one and then confirms the service returned the identity id the caller expected.
 * The overload builds on the parameterless prepare call of the implementing class.
 */
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public interface IConnectionIdentityService
{
    Task<ConnectionIdentityPreparation> PrepareConnectionIdentityAsync(
        CancellationToken cancellationToken = default);

    Task DestroyConnectionIdentityAsync(
        string localIdentityId,
        CancellationToken cancellationToken = default);

    Task<ConnectionIdentityStatus> GetConnectionIdentityStatusAsync(
        CancellationToken cancellationToken = default);

    async Task<ConnectionIdentityPreparation> PrepareConnectionIdentityAsync(
        string localIdentityId,
        CancellationToken cancellationToken = default)
    {
        var preparation = await PrepareConnectionIdentityAsync(cancellationToken).ConfigureAwait(false);
        // The ids are compared with ordinal string equality; a mismatch throws
        // LocalIpcProtocolException even though the service call itself succeeded.
        if (preparation.LocalIdentityId != localIdentityId)
        {
            throw new LocalIpcProtocolException(
                "Prepared identity did not match its original operation.");
        }

        return preparation;
    }
}
