namespace TViewAlertsCopier;

/// <summary>
/// The previous alert boundary is missing or ambiguous, so no row can be taken as new.
/// </summary>
internal sealed class LogContinuityException(string message) : InvalidOperationException(message);

/// <summary>
/// The saved source window is gone or now belongs to another process; reading again cannot help.
/// </summary>
internal sealed class SourceIdentityException(string message) : InvalidOperationException(message);

/// <summary>
/// The log stayed unreadable after one recovery attempt. ContinuityLost tells that an attempt also
/// missed the previous boundary.
/// </summary>
internal sealed class LogReadUnavailableException(string message, bool continuityLost, Exception inner) : InvalidOperationException(message, inner)
{
    internal bool ContinuityLost { get; } = continuityLost;
}
