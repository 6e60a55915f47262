/*
 * Holds one named PDH counter sample with a flag for usable status.
 */
namespace DorroTia.Client.Service.GamePerformance;

internal sealed record MonitoringCounterValue(string Name, double Value, bool Valid = true);
