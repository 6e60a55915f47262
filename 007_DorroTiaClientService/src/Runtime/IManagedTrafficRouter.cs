using DorroTia.Client.Service.Rules;

namespace DorroTia.Client.Service.Runtime;

/// <summary>The process authority router as the tunnel backend drives it.</summary>
internal interface IManagedTrafficRouter
{
    void SetGenerationHealthFaultSink(Action<long, string> faultSink);
    bool ReplaceSignedProcessPolicy(ActivePolicyBinding policyBinding);
    bool ReplaceSelectedApplications(IReadOnlyList<string> executableNames);
    IAuthorityGeneration StartAuthorityOnly(string vpnServerIp, int vpnServerPort = 443);
}
