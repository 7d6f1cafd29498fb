using CynoVo.Services.Security;

namespace CynoVo.Services.Banking;

/// <summary>
/// One finished attempt to attach a bank, said to the user.
/// </summary>
public sealed record BankLinkOutcome(BankLinkResult Result, string Message, ServerBankItem? Item = null, LinkGateBlock Block = LinkGateBlock.None, LinkHandle? Resume = null)
{
	/// <summary>True when the bank was attached.</summary>
	public bool Connected => Result == BankLinkResult.Connected;
	}

/// <summary>
/// Runs the whole "attach a bank" journey: the gate, the server's link handle, the browser page and the wait for the result.
/// </summary>
public sealed class BankLinkFlow
{
	private readonly ServerBankProvider _provider;
	private readonly Func<CancellationToken, Task<CynoVo.Services.Security.LinkGateResult>> _gate;
	private readonly Action<string> _openBrowser;

	public const string OpeningSentence = "Opening Plaid's page in your browser. Choose your bank and sign in there — this app never sees those details, and cannot move money.";
	public const string CancelledSentence = "Stopped waiting. Nothing was connected from here. If you did finish at your bank, choose Check again.";

	/// <param name="gate">Returns whether linking is allowed, with the reason when it is not.</param>
	/// <param name="openBrowser">Displays the bank's page.</param>
	public BankLinkFlow(ServerBankProvider provider, Func<CancellationToken, Task<CynoVo.Services.Security.LinkGateResult>> gate, Action<string> openBrowser)
	{
		_provider = provider;
		_gate = gate;
		_openBrowser = openBrowser;
		}
	/// <summary>
	/// Build the handle, show the page, then wait for the result. `openBrowser` fires
	/// after `started`, so Cancel is already reachable when the page lands on screen.
	/// </summary>
	/// <param name="scope">The books the new bank is filed under.</param>
	/// <param name="progress">`OpeningSentence`, or forwarded page progress.</param>
	/// <param name="started">Receives the handle as soon as the server has made it.</param>
	/// <param name="cancel">Stops the wait.</param>
	public async Task<BankLinkOutcome> ConnectAsync(string scope = "Personal", IProgress<string>? progress = null, Action<LinkHandle>? started = null, CancellationToken cancel = default)
	{
		// The gate runs before the server is asked, so a blocked link never makes a handle.
		// Cancelling during the gate is not caught here and reaches the caller as an exception.
		var gateResult = await _gate(cancel);
		if (!gateResult.Allowed)
			return new BankLinkOutcome(BankLinkResult.Blocked, gateResult.Reason, Block: gateResult.Block);

		LinkHandle handle;
		try
		{
			handle = await _provider.BeginLinkAsync(scope, cancel);
		}
		catch (OperationCanceledException)
		{
			// No handle exists yet, so there is nothing to offer for resuming.
			return new BankLinkOutcome(BankLinkResult.Cancelled, CancelledSentence);
		}
		catch (Exception ex)
		{
			// The exception's message is shown to the user as it stands.
			return new BankLinkOutcome(BankLinkResult.Refused, ex.Message);
		}

		// The caller gets the handle before the wait begins, so it can resume later even if this
		// call ends in a cancel.
		started?.Invoke(handle);
		progress?.Report(OpeningSentence);

		// Show the page before going into the wait.
		if (handle.OpenUrl is { Length: > 0 } url) _openBrowser(url);

		return await ResumeAsync(handle, progress, cancel);
	}

	/// <summary>Waits for a link that was started earlier to finish.</summary>
	/// <param name="handle">The handle of the started link.</param>
	/// <param name="progress">Forwarded page progress.</param>
	/// <param name="cancel">Stops the wait.</param>
	public async Task<BankLinkOutcome> ResumeAsync(LinkHandle handle, IProgress<string>? progress = null, CancellationToken cancel = default)
	{
		try
		{
			// Page progress from the provider goes straight through to the caller.
			var item = await _provider.CompleteLinkAsync(handle, progress, cancel);
			return new BankLinkOutcome(
				BankLinkResult.Connected,
				item.Institution + " is connected to your account, filed under your " + item.Scope.ToLowerInvariant() + " books. Sync it to bring its transactions in.",
				item);
		}
		catch (OperationCanceledException)
		{
			// The handle stays, so the user can check again.
			return new BankLinkOutcome(BankLinkResult.Cancelled, CancelledSentence, Resume: handle);
		}
		catch (BankProviderException ex) when (ex.Code == "link-timeout")
		{
			// A timeout only ends this wait. The link may still finish at the bank, so the handle
			// is kept.
			return new BankLinkOutcome(BankLinkResult.GaveUp, ex.Message, Resume: handle);
		}
		catch (Exception ex)
		{
			// A link that was abandoned, already done or expired cannot be resumed, so no handle is offered for it.
			var keepOpen = ex is not BankProviderException { Code: "link-abandoned" or "link-done" or "link-expired" };
			// Any other failure keeps the handle, so the user can try again.
			return new BankLinkOutcome(BankLinkResult.Refused, ex.Message, Resume: keepOpen ? handle : null);
		}
	}
}
