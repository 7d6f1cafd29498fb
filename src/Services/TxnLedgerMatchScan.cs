namespace CynoVo.Services;

using CynoVo.Models;
using System.Linq;

/// <summary>
/// A card line or a ledger entry as a matching scan reasons over it, with where its
/// evidence comes from.
/// </summary>
public sealed record MatchDoc(string Kind, long Id, string Entity, DateTime At, decimal Amount, bool IsMoneyIn, string Scope, string? CardLast4, bool HasTime)
{
	/// <summary>A real ledger entry the user keyed is a direct statement, not an inference.</summary>
	public EvidenceOrigin Origin { get; init; } = Kind == "Ledger" ? EvidenceOrigin.Manual : EvidenceOrigin.Scan;
	/// <summary>
	/// Kind prefixes Id so equal Ids from different kinds stay apart: a ledger entry with Id 42
	/// keys as "Ledger:42", distinct from any other Kind's 42.
	/// </summary>
	public string Key => $"{Kind}:{Id}";
}

/// <summary>
/// The outcome of one automatic transaction scan: how many links were proposed, how many
/// were already known and how many records were examined.
/// </summary>
public sealed record MatchRun(int Proposed, int AlreadyKnown, int Examined, string Message);
