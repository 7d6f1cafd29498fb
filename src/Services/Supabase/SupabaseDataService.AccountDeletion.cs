namespace CynoVo.Services.Supabase;

/// <summary>What deleting the cloud account removed.</summary>
/// <param name="Files">Receipt objects taken out of storage.</param>
/// <param name="PlaidItems">Bank links that were removed.</param>
/// <param name="AppleTokenRevoked">Whether Sign in with Apple's token was revoked too.</param>
/// <param name="AppleRevocation">A readable account of the Apple step.</param>
public sealed record AccountDeletionRemoved(
    int Files,
    int PlaidItems,
    bool AppleTokenRevoked,
    string AppleRevocation);

/// <summary>The outcome of deleting the cloud account.</summary>
/// <param name="Answer">The outcome.</param>
/// <param name="Message">A readable account of how far it got.</param>
/// <param name="Removed">What it cleared, when known.</param>
public sealed record AccountDeleteReply(
    AccountDeleteAnswer Answer,
    string Message,
    AccountDeletionRemoved? Removed = null);
