using Microsoft.Extensions.Configuration;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Data-plane experiments, read once at start from the "NetworkExperiments" configuration
/// section; every one is off unless configured.
/// </summary>
internal sealed class ClientNetworkExperiments
{
    internal const string Section = "NetworkExperiments";

    /// <summary>Observe the local path MTU for every generation.</summary>
    internal bool AdaptiveMtu { get; init; }

    /// <summary>Pace outbound datagrams through the owned fair queue.</summary>
    internal bool OutboundQueue { get; init; }

    internal int PacingBurstBytes { get; init; }

    internal static ClientNetworkExperiments FromConfiguration(IConfiguration? configuration)
    {
        var section = configuration?.GetSection(Section);
        return new ClientNetworkExperiments
        {
            AdaptiveMtu = section?.GetValue<bool>(nameof(AdaptiveMtu)) ?? false,
            OutboundQueue = section?.GetValue<bool>(nameof(OutboundQueue)) ?? false,
            PacingBurstBytes = section?.GetValue<int>(nameof(PacingBurstBytes)) ?? 0
        };
    }

    /// <summary>The captured-work budget; pacing only when the outbound queue is on.</summary>
    internal OutboundQueueOptions QueueOptions()
    {
        var options = new OutboundQueueOptions(PacingBurstBytes: OutboundQueue ? PacingBurstBytes : 0);
        options.Validate();
        return options;
    }
}
