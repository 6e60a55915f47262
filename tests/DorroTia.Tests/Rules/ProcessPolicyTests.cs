/*
 * Checks CompiledProcessPolicy parsing and widening by application roots, and the static helpers
 * of ExecutableGamePolicy for IPv4 prefixes, wildcard domains and mode lookup. Policy parses a
 * JSON string and compiles its root element.
 */
using System.Net;
using System.Text.Json;
using DorroTia.Rules.Core;

namespace DorroTia.Tests.Rules;

public class ProcessPolicyTests
{
    static CompiledProcessPolicy Policy(string json) => CompiledProcessPolicy.Read(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void ApplicationRootsMatchAnyProcessBelowThemAndWidenRootAncestors()
    {
        var policy = Policy("""
            {"terms":[{"all":{"executable_name":"launcher.exe"},"ancestors":[]},
                      {"all":{"executable_name":"game.exe"},"ancestors":[{"executable_name":"launcher.exe"}]}],
             "exclusions":[{"selector_id":"x","all":{"executable_name":"crash.exe"},"scope":"SUBTREE"}]}
            """);
        // A term with a launcher ancestor means matching needs the process's ancestry.
        Assert.True(policy.NeedsAncestors);
        // No roots returns the same instance rather than a copy.
        Assert.Same(policy, policy.WithApplicationRoots([]));

        // Two spellings of one folder that differ in case, separator and trailing slash add a
        // single term.
        var rooted = policy.WithApplicationRoots([@"D:\Apps\", "d:/apps"]);
        var added = rooted.Terms[^1].All;
        Assert.Equal(3, rooted.Terms.Count);
        Assert.True(added.Matches("anything.exe", @"D:\Apps\tool\anything.exe"));
        // Matching is by folder boundary: a sibling folder that shares the prefix fails, and the
        // root itself is not a process below it.
        Assert.False(added.Matches("anything.exe", @"D:\Apps2\anything.exe"));
        Assert.False(added.Matches("Apps", @"D:\Apps"));
        // Existing ancestor conditions are widened too, so any process under the root satisfies
        // them.
        Assert.True(rooted.Terms[1].Ancestors[0].Matches("helper.exe", @"D:\Apps\helper.exe"));
    }

    [Fact]
    public void MalformedPolicyIsRefusedWithOneCode()
    {
        // Missing exclusions and terms given as an object both give the same code.
        var missing = Assert.Throws<InvalidDataException>(() => Policy("""{"terms":[]}"""));
        var wrongKind = Assert.Throws<InvalidDataException>(() => Policy("""{"terms":{},"exclusions":[]}"""));
        Assert.Equal(["PROCESS_POLICY_INVALID", "PROCESS_POLICY_INVALID"], new[] { missing.Message, wrongKind.Message });
    }

    [Fact]
    public void RoutePrefixesDomainsAndModes()
    {
        // Network and mask come back as host-order integers; /8 keeps only the first octet.
        Assert.Equal((0x0A000000u, 0xFF000000u), ExecutableGamePolicy.Prefix("10.1.2.3/8"));
        // A /0 prefix gives a zero network and mask.
        Assert.Equal((0u, 0u), ExecutableGamePolicy.Prefix("10.1.2.3/0"));
        Assert.Equal(0xC0A80001u, ExecutableGamePolicy.Address(IPAddress.Parse("192.168.0.1")));
        // A wildcard matches subdomains case-insensitively but not the bare domain, and an exact
        // name does not match its subdomains.
        Assert.True(ExecutableGamePolicy.DomainMatches("*.game.test", "Eu.Game.test"));
        Assert.False(ExecutableGamePolicy.DomainMatches("*.game.test", "game.test"));
        Assert.False(ExecutableGamePolicy.DomainMatches("game.test", "a.game.test"));

        using var rules = ExecutableGamePolicy.Read("""{"process":{"terms":[]},"route":null}"""u8.ToArray());
        // A mode whose value is null counts as absent, and mode names are case-sensitive.
        Assert.NotNull(ExecutableGamePolicy.Mode(rules.RootElement, "PROCESS"));
        Assert.Null(ExecutableGamePolicy.Mode(rules.RootElement, "ROUTE"));
        Assert.Null(ExecutableGamePolicy.Mode(rules.RootElement, "process"));
    }
}
