using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DorroTia.Client.Product.Discovery;

/// <summary>One Application element of an AppxManifest.xml.</summary>
public sealed record WindowsAppManifestApplication(
    string? Id, string? Executable, string Parameters, string? StartPage, string? HostId, string? Subsystem, bool HiddenFromAppList);

/// <summary>
/// The identity and applications of a package manifest. The family name is the identity name and
/// the publisher id; the full name adds version, architecture and resource id.
/// </summary>
public sealed record WindowsAppManifest(
    string Name, string Publisher, string Version, string ProcessorArchitecture, string ResourceId,
    bool IsFrameworkOrResource, IReadOnlyList<WindowsAppManifestApplication> Applications)
{
    public string PublisherId => WindowsAppManifestReader.PublisherId(Publisher);
    public string FamilyName => Name + "_" + PublisherId;
    public string FullName => string.Join('_', Name, Version, ProcessorArchitecture, ResourceId, PublisherId);
    public bool MatchesRegistration(string familyName, string fullName) =>
        FamilyName.Equals(familyName, StringComparison.OrdinalIgnoreCase) && FullName.Equals(fullName, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Reads AppxManifest.xml without DTDs or external entities. Elements are matched by local name,
/// so every manifest schema version reads the same way.
/// </summary>
public static class WindowsAppManifestReader
{
    private const string PublisherIdAlphabet = "0123456789abcdefghjkmnpqrstvwxyz";

    public static WindowsAppManifest Parse(string text)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        XDocument document;
        try { using var reader = XmlReader.Create(new StringReader(text), settings); document = XDocument.Load(reader); }
        catch (XmlException) { throw new InvalidDataException("PACKAGE_MANIFEST_MALFORMED"); }
        var package = document.Root is { Name.LocalName: "Package" } root ? root : throw new InvalidDataException("PACKAGE_MANIFEST_MALFORMED");
        var identity = Child(package, "Identity") ?? throw new InvalidDataException("PACKAGE_IDENTITY_MISSING");
        string Required(string name) => Attribute(identity, name) ?? throw new InvalidDataException("PACKAGE_IDENTITY_MISSING");
        var properties = Child(package, "Properties");
        bool Flag(string name) => properties is not null && Child(properties, name)?.Value.Trim() == "true";
        var applications = (Child(package, "Applications")?.Elements() ?? [])
            .Where(e => e.Name.LocalName == "Application")
            .Select(e => new WindowsAppManifestApplication(Attribute(e, "Id"), Attribute(e, "Executable"), Attribute(e, "Parameters") ?? "",
                Attribute(e, "StartPage"), Attribute(e, "HostId"), Attribute(e, "Subsystem"),
                e.Elements().Any(v => v.Name.LocalName == "VisualElements" && Attribute(v, "AppListEntry") == "none")))
            .ToArray();
        return new(Required("Name"), Required("Publisher"), Required("Version"),
            (Attribute(identity, "ProcessorArchitecture") ?? "neutral").ToLowerInvariant(), Attribute(identity, "ResourceId") ?? "",
            Flag("Framework") || Flag("ResourcePackage"), applications);
    }

    /// <summary>
    /// The first 8 bytes of the SHA-256 of the UTF-16LE publisher, as 13 base-32 characters (the
    /// 64 bits padded with one zero bit).
    /// </summary>
    public static string PublisherId(string publisher)
    {
        var hash = SHA256.HashData(Encoding.Unicode.GetBytes(publisher));
        var bits = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(hash);
        var result = new StringBuilder(13);
        for (var i = 0; i < 13; i++)
        {
            var shift = 59 - 5 * i;
            var group = shift >= 0 ? (int)(bits >> shift) & 31 : (int)(bits << 1) & 31;
            result.Append(PublisherIdAlphabet[group]);
        }
        return result.ToString();
    }

    private static XElement? Child(XElement parent, string name) => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    private static string? Attribute(XElement element, string name) => element.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
}
