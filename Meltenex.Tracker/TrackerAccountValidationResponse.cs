namespace Meltenex.Tracker;

/// <summary>
/// The answer to validating an account name that a client gives.
/// </summary>
public sealed record TrackerAccountValidationResponse(bool Registered);
