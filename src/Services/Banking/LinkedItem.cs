namespace CynoVo.Services.Banking;

/// <summary>One bank already attached, shown back to the user by name and nothing more.</summary>
public sealed record LinkedItem(string ItemId, string InstitutionName)
{
	/// <returns>
	/// The institution's name.
	/// </returns>
	public override string ToString() => InstitutionName;
	}
