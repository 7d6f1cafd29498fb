namespace CynoVo.Services.Banking;

/// <summary>
/// One account under an attached item, as named by its own bank.
/// </summary>
public sealed record BankAccountInfo(
	string AccountId,
	string Name,
	string OfficialName,
	string Type,
	string Subtype,
	string Mask,
	decimal? Current,
	decimal? Available,
	decimal? Limit,
	string Currency)
{
	/// <summary>
	/// Whether the bank reports the account as business or personal; empty when unknown.
	/// </summary>
	public string HolderCategory { get; init; } = "";

	/// <summary>
	/// The books this account most likely belongs in, or null when the holder category does not say.
	/// </summary>
	public string? SuggestedScope => HolderCategory.ToLowerInvariant() switch
	{
		"business" => "Business",
		"personal" => "Personal",
		_ => null,
		};
}
