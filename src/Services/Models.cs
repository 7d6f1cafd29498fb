using System;

namespace CynoVo.Services;

/// <summary>One bank-ledger movement with its date, amount, category, merchant and income flag.</summary>
public sealed record Movement(DateTime When, decimal Amount, string Category, string Merchant, bool IsIncome);

/// <summary>Single category suggestion with its confidence and reason.</summary>
public sealed record CategorySuggestion(string Category, double Confidence, string Reason)
{
	public static readonly CategorySuggestion None = new("", 0, "");
	/// <summary>
	/// Any suggestion with an empty category reads as absent, whatever its confidence.
	/// </summary>
	public bool HasValue => Category.Length > 0;
	/// <summary>
	/// Inclusive threshold: 0.75 counts as confident, 0.74 does not.
	/// </summary>
	public bool IsConfident => Confidence >= 0.75;
}
