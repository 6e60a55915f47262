/*
 * Defines operation outcomes and a source of per-route, per-session line metrics.
 */
namespace DorroTia.Client.Core;

public enum OpStatus { Done, Ignored, Failed }

public interface ILineMetricsSource
{
    LineMetrics Read(string routeId, string sessionId);
}
