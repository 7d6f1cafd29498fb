using CynoVo.Data;
using CynoVo.Services.Supabase;

namespace CynoVo.Services.Security;

/// <summary>
/// The outcome of asking whether a bank may be connected right now.
/// </summary>
public sealed record LinkGateResult(bool Allowed, string Reason, LinkGateBlock Block)
{
    /// <summary>A successful check.</summary>
    public static readonly LinkGateResult Allow = new(true, "", LinkGateBlock.None);

    /// <summary>A check that failed, with the reason worded for the person.</summary>
    public static LinkGateResult Deny(LinkGateBlock block, string reason) => new(false, reason, block);
}

/// <summary>
/// Decides whether a bank may be connected, and names what is in the way when it may not.
///
/// Every condition is checked, in order, and any one of them stops the connection — that composition is the
/// whole point of having more than one.
///
/// A plan alone would be cheap to clear. A second factor alone still leaves the risk that connecting a bank
/// is an ordinary click away. What is required is multi-factor authentication below the boundary of what the
/// password alone grants, on top of the consent that the treatment itself needs — least privilege at the
/// point a real account is being trusted with.
/// </summary>
public static class PlaidLinkGate
{
    /// <summary>
    /// Whether a bank may be connected right now.
    /// </summary>
    /// <param name="db">Consent is recorded against the books, and is specific to them.</param>
    /// <param name="auth">The signed-in session.</param>
    /// <param name="mfa">The enrolled factors and this session's assurance level.</param>
    /// <param name="hasPlan">
    /// Whether bank data is included in this install's plan. The server re-checks regardless — this decides
    /// what can be offered, and is never an authorisation on its own.
    /// </param>
    public static async Task<LinkGateResult> CheckAsync(
        Db db, SupabaseAuth auth, MultiFactor mfa, bool hasPlan = true, CancellationToken ct = default)
    {
        // Sign-in and plan come first, so neither case triggers the factor listing over the
        // network.
        if (auth.Session == null || auth.User == null)
            return LinkGateResult.Deny(LinkGateBlock.SignIn,
                "Sign in to Soldeto Command before connecting a bank. The connection belongs to your " +
                "account, not to this computer.");

        if (!hasPlan)
            return LinkGateResult.Deny(LinkGateBlock.Plan,
                "Connecting a bank is part of the Pro plan. Everything you have already scanned stays exactly " +
                "as it is.");

        // Any exception from the listing, not only a network failure, turns into a retry message.
        IReadOnlyList<MfaFactor> factors;
        try { factors = await mfa.ListAsync(ct); }
        catch
        {
            // A failed listing is not the same as there being no factors. Saying "you have not set up
            // two-factor" here would send somebody enrolling when the reality is a slow connection, and
            // would look the same on a receipt.
            return LinkGateResult.Deny(LinkGateBlock.ChallengeMfa,
                "Couldn't confirm your two-factor status. Connecting a bank needs that check to succeed, so " +
                "try again in a moment.");
        }

        // Only verified factors count. An enrolment that was started but never verified is treated
        // as none.
        if (!factors.Any(f => f.IsVerified))
            return LinkGateResult.Deny(LinkGateBlock.EnrolMfa,
                "Set up two-factor authentication first. Connecting a bank means a read credential for your " +
                "accounts exists, and a password on its own is not enough to stand behind that.");

        // This is checked after enrolment, so someone with no factor is told to enrol rather than
        // asked for a code they cannot produce.
        if (!mfa.IsStepUpSatisfied)
            return LinkGateResult.Deny(LinkGateBlock.ChallengeMfa,
                "Enter the current code from your authenticator app to continue.");

        // Consent is checked last and must be granted to the current wording version.
        if (!ConsentLedger.HasConsent(db, ConsentLedger.BankConnection))
            return LinkGateResult.Deny(LinkGateBlock.Consent,
                "Read what connecting a bank involves and agree to it before going any further.");

        return LinkGateResult.Allow;
    }

    /// <summary>
    /// The one-line reading of this posture, for where the connection button or its refusal notice is shown.
    /// </summary>
    public static string Describe(Db db, MultiFactor? mfa)
    {
        // Consent is read before the null check, so the ledger is read even when the result
        // ignores it.
        var consent = ConsentLedger.HasConsent(db, ConsentLedger.BankConnection);
        // A null mfa is treated as signed out, whatever the consent.
        if (mfa == null) return "Sign in to Soldeto Command to connect a bank.";

        // Any level other than None and Aal2 falls through to the last two arms.
        return mfa.Level switch
        {
            AssuranceLevel.None => "Not signed in.",
            AssuranceLevel.Aal2 when consent => "Two-factor verified this session, and consent is on record.",
            AssuranceLevel.Aal2 => "Two-factor verified. Consent has not been given yet.",
            _ when consent => "Consent is on record. Two-factor has not been presented this session.",
            _ => "Two-factor and consent are both still needed before a bank can be connected.",
        };
    }
}
