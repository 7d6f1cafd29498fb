/*
 * Defines the string keys for the nine calculators, a display label for each, and an ordered list
 * of all keys; the same constants serve as the case labels in Assumptions.For.
 */
namespace CynoVo.Services.Calculators;

/// <summary>
/// The set of balance/return calculators, each identified by a string key with a display label.
/// </summary>
public static class CalculatorKinds
{
	public const string Mortgage = "mortgage";
	public const string Refinance = "refinance";
	public const string AutoLoan = "auto";
	public const string CardPayoff = "card";
	public const string DebtPayoff = "debt";
	public const string SavingsGoal = "savings";
	public const string Growth = "growth";
	public const string Dividends = "dividends";
	public const string Portfolio = "portfolio";

	/// <summary>
	/// Any unrecognised value returns the key itself, so an unknown kind is shown as its raw key
	/// rather than failing.
	/// </summary>
	public static string Label(string kind) => kind switch
	{
		Mortgage => "Mortgage payment & affordability",
		Refinance => "Refinance & extra payments",
		AutoLoan => "Auto loan",
		CardPayoff => "Credit-card payoff",
		DebtPayoff => "Debt payoff planner",
		SavingsGoal => "Savings goal",
		Growth => "Compound growth",
		Dividends => "Dividend income",
		Portfolio => "Portfolio scenarios",
		_ => kind,
	};

	public static readonly string[] All =
		[Mortgage, Refinance, AutoLoan, CardPayoff, DebtPayoff, SavingsGoal, Growth, Dividends, Portfolio];
}
