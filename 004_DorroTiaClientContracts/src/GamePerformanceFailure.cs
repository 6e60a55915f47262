namespace DorroTia.Client.Contracts;

/// <summary>
/// Describes a failure related to a game performance session.
/// </summary>
/// <param name="SessionId">Unique identifier for the gameplay session.</param>
/// <param name="RecognitionId">Unique identifier for the recognition context.</param>
/// <param name="Code">Identifier code of the performance failure.</param>
public sealed record GamePerformanceFailure(Guid SessionId, string RecognitionId, string Code);
