// Stands in for WindowsCngWireGuardKeyPairGenerator: X25519 keys from Windows CNG, which only Windows has.
// Here BouncyCastle (NuGet BouncyCastle.Cryptography) makes the same X25519 key pairs.
using DorroTia.Client.Service;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DorroTia.Stubs.ServiceHost;

sealed class X25519KeyPairs : IWireGuardKeyPairGenerator
{
    readonly SecureRandom random = new();

    public WireGuardKeyPair Generate()
    {
        var privateKey = new X25519PrivateKeyParameters(random);
        return new WireGuardKeyPair(privateKey.GetEncoded(), privateKey.GeneratePublicKey().GetEncoded());
    }
}
