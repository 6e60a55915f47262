/*
 * Disposable source that returns one hardware telemetry reading per Read call; Pause defaults to a
 * no-op.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

internal interface IHardwareTelemetrySource : IDisposable
{
    HardwareTelemetry Read();
    void Pause() { }          // in-monitor only, while hidden/idle
}
