namespace Meltenex.Tracker;

/// <summary>
/// Antwort beim Validieren eines vom Client gegebenen Accountnamens.
/// </summary>
public sealed record TrackerAccountValidationResponse(bool Registered);
