using System.Security.Cryptography;
using System.Text;
using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Product.Recognition;

/// <summary>Treats an explicit user executable choice as a strong application identity.</summary>
public sealed record UserSpecifiedApplication(
    string RecognitionId,
    string ExecutablePath,
    string InstallationRoot,
    GameIdentityDefinition Definition)
{
    /// <summary>Creates a stable recognition descriptor from one explicitly selected executable.</summary>
    /// <exception cref="InvalidDataException">The path does not name an executable.</exception>
    public static UserSpecifiedApplication Create(string executablePath)
    {
        // Normalize before the extension check and hashing, so every later step sees the same path
        // text for one file.
        var path = DiscoveryPath.Normalize(executablePath);
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SPECIFIED_APPLICATION_EXECUTABLE_REQUIRED");
        // Root is everything up to and including the last backslash; a path with no backslash
        // yields an empty root.
        var root = DiscoveryPath.Normalize(path[..(path.LastIndexOf('\\') + 1)], allowDriveRoot: true);
        // Hashing the upper-cased path gives paths differing only in letter case the same
        // identity: 64 hex characters.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
        var identity = "specified-app:" + digest;
        return new UserSpecifiedApplication(
            identity,
            path,
            root,
            new GameIdentityDefinition(
                identity,
                "specified-executable.v1",
                Array.Empty<StoreGameIdentity>(),
                [new GameExecutableRule(DiscoveryPath.Name(path), GameProcessRole.Gameplay, false, GameExecutablePathMatch.ExactRelativePath)])
            { IdentityKind = GameIdentityKind.UserSpecifiedApplication });
    }

    /// <summary>Creates the recognition request for the selected executable.</summary>
    public DorroTia.Client.Contracts.GameSessionQuery CreateSessionQuery() =>
        new(RecognitionId, [InstallationRoot])
        {
            SpecifiedApplicationPath = ExecutablePath
        };
}
