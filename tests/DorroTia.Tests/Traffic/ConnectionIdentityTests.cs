/*
 * Walks one connection identity through its whole life over a fake native layer. It starts empty,
 * is prepared once and reused for the same id, lends its private key to a tunnel and is then
 * destroyed. After that the id is dead and a fresh Prepare makes a second key. CountingKeys counts
 * key generations, which is how the test tells reuse from regeneration.
 */
using System.Text;
using DorroTia.Client.Service;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Tests.Traffic;

public sealed class ConnectionIdentityTests
{
    private static readonly string PeerKey = Convert.ToBase64String(Enumerable.Repeat((byte)9, 32).ToArray());

    [Fact]
    public void IdentityIsPreparedReportedLentToTheTunnelAndDestroyed()
    {
        var keys = new CountingKeys();
        var store = new EphemeralConnectionIdentityStore(keys);
        var before = store.GetStatus();
        Assert.False(before.HasPreparedIdentity);
        // The local identity id exists before anything is prepared, and Prepare keeps that same
        // id.
        Assert.Equal(32, before.LocalIdentityId!.Length);

        var prepared = store.Prepare();
        Assert.Equal((before.LocalIdentityId, Convert.ToBase64String(Enumerable.Repeat((byte)101, 32).ToArray()), false),
            (prepared.LocalIdentityId, prepared.PublicKey, prepared.ReusedExisting));
        Assert.Equal((true, prepared.PublicKey), (store.GetStatus().HasPreparedIdentity, store.GetStatus().PublicKey));
        Assert.True(store.Prepare(prepared.LocalIdentityId)!.ReusedExisting);
        Assert.Equal(1, keys.Generated);

        // The tunnel gets the private key as NUL-terminated base64, zeroed once the call returns.
        var native = new FakeBoringTun();
        var tunnel = BoringTunTunnel.Create(store, prepared.LocalIdentityId, PeerKey, 0, 1, native);
        Assert.Equal(Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray()) + "\0", Encoding.ASCII.GetString(native.PrivateKeySeen!));
        Assert.All(native.PrivateKeyLent!, b => Assert.Equal(0, b));
        tunnel.Dispose();

        // Any id other than the prepared one gets null from Prepare and IdentityMismatch from
        // Destroy, and the prepared identity survives both calls.
        Assert.Null(store.Prepare("another-identity"));
        Assert.Equal(IdentityDestroyResult.IdentityMismatch, store.Destroy("another-identity"));
        Assert.Equal(IdentityDestroyResult.Destroyed, store.Destroy(prepared.LocalIdentityId));
        Assert.Equal(IdentityDestroyResult.AlreadyAbsent, store.Destroy(prepared.LocalIdentityId));
        Assert.Equal((false, null), (store.GetStatus().HasPreparedIdentity, store.GetStatus().PublicKey));
        // Once destroyed, the id can no longer lend a key, so building a tunnel with it throws.
        Assert.Throws<InvalidOperationException>(() =>
            BoringTunTunnel.Create(store, prepared.LocalIdentityId, PeerKey, 0, 1, native));
        Assert.False(store.Prepare().ReusedExisting);
        Assert.Equal(2, keys.Generated);
    }
}
