/*
 * Holds the fixed disclaimer texts shown beside calculator results: one constant per calculator
 * plus a general not-advice note. For picks the note that matches a key from CalculatorKinds. The
 * savings goal, growth, dividends and portfolio notes end by appending NotAdvice through constant
 * concatenation, so the general disclaimer is written once, while the five loan and debt notes
 * leave it out. Any key For does not recognise, null included, gets NotAdvice alone.
 */
namespace CynoVo.Services.Calculators;

/// <summary>
/// The assumption text every calculation screen shows beside its result. Kept together so the
/// disclaimer that runs across the whole suite is one string rather than nine copies of it.
/// </summary>
public static class Assumptions
{
	/// <summary>
	/// This text does two jobs: it is For's fallback for an unrecognised key, and it is the closing
	/// sentence of SavingsGoal, Growth, Dividends and Portfolio, so an edit here changes five
	/// displayed notes. Because all of these are constants, the concatenations are folded at
	/// compile time.
	/// </summary>
	public const string NotAdvice =
		"This is arithmetic on the figures you entered, not financial advice and not a forecast. "
		+ "Soldeto is not a licensed adviser, returns are not guaranteed, and nothing here knows "
		+ "anything about your circumstances beyond what is on this page.";

	/// <summary>
	/// This note states the mortgage model in words: monthly interest at APR/12, a final instalment
	/// that absorbs the rounding remainder, taxes and insurance held flat, and mortgage insurance
	/// removed against the purchase price. It reads correctly only while the mortgage calculation
	/// keeps those rules.
	/// </summary>
	public const string Mortgage =
		"The rate is fixed for the whole term, and every payment lands on time. Property tax, homeowners "
		+ "insurance and HOA dues are held flat at today's figures — in practice all three rise, so the "
		+ "later years of this schedule are optimistic. Mortgage insurance is priced on the original loan "
		+ "amount and comes off when the balance falls below the loan-to-value you set, measured against "
		+ "the purchase price rather than a later valuation, which is what the Homeowners Protection Act "
		+ "uses. Interest is charged monthly at the APR divided by twelve, the way a lender amortises it. "
		+ "The final instalment is whatever is left, so it differs from the others by a few pence. Nothing "
		+ "here models points, a rate buy-down, an adjustable rate, an escrow shortfall, maintenance, or "
		+ "what the house might be worth later. The debt-to-income figure is an estimate from the numbers "
		+ "on this page and is not an underwriting decision — a lender counts income and debts differently "
		+ "and will reach its own number.";

	/// <summary>
	/// The sales-tax base is price less rebates, and less the trade-in only when the trade-in
	/// switch is on; leases are declared out of scope.
	/// </summary>
	public const string Auto =
		"The rate is fixed and every payment lands on time. Sales tax is charged at the rate you entered, "
		+ "on the price less rebates and — if you left that switch on — less the trade-in, which is how "
		+ "most US states do it but not all of them. Fees vary by dealer and by state; what is here is what "
		+ "you typed. Nothing models depreciation, insurance, fuel, maintenance, or a manufacturer's "
		+ "subsidised rate in place of a rebate — taking the cash and financing elsewhere is often the "
		+ "cheaper of the two and this does not work that out for you. A lease is a different arrangement "
		+ "entirely and is not modelled here at all.";

	/// <summary>
	/// Break-even is defined as the first month in which the new loan's running cost, closing costs
	/// included, drops below staying on the current loan, with no allowance for what the money
	/// could earn elsewhere.
	/// </summary>
	public const string Refinance =
		"Both loans are compared at their scheduled payments, with every payment on time. Break-even is the "
		+ "month the new arrangement has cost less in total than staying put, counting the closing costs. "
		+ "It ignores what else the money might have done in the meantime. If the new term runs longer than "
		+ "what is left on the current loan, some of the monthly saving is borrowed time rather than a "
		+ "saving, and the totals say so. Nothing models tax relief on mortgage interest, cash taken out, or "
		+ "a rate that moves.";

	/// <summary>
	/// Charging APR/12 on the opening balance each month slightly overstates a real card's
	/// daily-average interest, and any new spending entered is treated as recurring every month.
	/// </summary>
	public const string CardPayoff =
		"Interest is charged monthly on the balance carried into the month, at the APR divided by twelve. A "
		+ "real card charges daily on an average balance and does not charge at all on new purchases while "
		+ "the balance is cleared in full each month, so this is close rather than exact — and it is close "
		+ "on the high side, which is the safer direction to be wrong in. The minimum payment follows the "
		+ "rule you set; real card agreements vary and yours is printed on the statement. Promotional and "
		+ "balance-transfer rates, annual fees, late fees and penalty APRs are not modelled. Any new "
		+ "spending you enter is assumed to happen every month.";

	/// <summary>
	/// This note fixes the debt-plan rules: interest is charged first, then minimums are paid, then
	/// the surplus goes to the front debt. A cleared debt's payment rolls onto the next one, and
	/// the order is set once at the start rather than re-sorted.
	/// </summary>
	public const string DebtPayoff =
		"Every debt is charged interest monthly on the balance carried into the month, then the minimums "
		+ "go out in payoff order, then everything left goes at the debt at the front of the queue. As "
		+ "each one clears, its payment rolls onto the next — which is the whole point of both methods. "
		+ "The order is fixed when the plan starts and does not re-sort as balances fall: \"smallest "
		+ "balance first\" means smallest when you began. Rates, minimums and the amount you can put in "
		+ "are held constant for the whole run. Avalanche always costs less arithmetically; snowball "
		+ "clears whole accounts sooner, and a method somebody sticks to beats one they abandon in March. "
		+ "Both totals are shown so the choice is made with the real numbers in view.";

	/// <summary>
	/// The balance is walked month by month with interest credited at the chosen compounding
	/// frequency, so the chart and the totals come from the same walk.
	/// </summary>
	public const string SavingsGoal =
		"Contributions arrive on time, every period, and the return is steady — real returns are not, and "
		+ "a steady one is a simplification rather than a promise. Interest is credited at the "
		+ "compounding frequency you chose and the balance is walked month by month, so what the chart "
		+ "draws is what the figures add up to. Nothing here models tax on the interest, fees, or a "
		+ "contribution you miss. " + NotAdvice;

	/// <summary>
	/// Contributions step up on each anniversary when an annual increase is set, and the
	/// inflation-adjusted figure is the nominal balance discounted at the chosen rate.
	/// </summary>
	public const string Growth =
		"The return is applied evenly, every period, for the whole projection. Real markets do not do "
		+ "that: the same average return with a bad first year and a good last one leaves a materially "
		+ "different balance, and this does not model that. Contributions arrive on time and, where you "
		+ "set an annual increase, they rise on each anniversary. The inflation-adjusted figure is "
		+ "today's money — the same balance discounted at the rate you set — and is shown beside the "
		+ "nominal one because a large number thirty years out is not the number it looks like. Tax and "
		+ "fees are not modelled; both matter, and an expense ratio of one percent over thirty years is "
		+ "a great deal more than one percent of the total. " + NotAdvice;

	/// <summary>
	/// When a tax rate is set, tax comes off each payment first, and only then does reinvestment
	/// buy fractional shares at that period's price with no commission.
	/// </summary>
	public const string Dividends =
		"The dividend per share grows at the rate you set and is paid on schedule. Dividends are declared "
		+ "by a company each time, not guaranteed, and can be cut — this projection cannot know that and "
		+ "simply carries on. With reinvestment on, each payment buys shares at that period's price, "
		+ "including fractional shares, with no commission. Yield on cost is measured against what you "
		+ "paid, not against the current price. Where you entered a tax rate it is applied to each "
		+ "payment before anything is reinvested; with no rate set the figures are before tax, and the "
		+ "difference is not small. Nothing models qualified-versus-ordinary treatment, withholding on "
		+ "foreign shares, or a dividend that is suspended. " + NotAdvice;

	/// <summary>
	/// Scenario prices are only the ones typed on the page, and drift is measured against targets
	/// only when targets were set.
	/// </summary>
	public const string Portfolio =
		"Each scenario applies the price change you entered to the holdings you entered, at once — it is "
		+ "a what-if about a resulting value, not a projection about when or whether anything moves. "
		+ "Prices are the ones on this page: this app has no price feed, and nothing here is fetched from "
		+ "a market. Allocation drift is measured against the targets you set; where you set none, only the "
		+ "before-and-after shares are shown. Nothing models trading costs, spreads, tax on a sale, or how "
		+ "holdings move together — in a real fall they tend to move together far more than a per-holding "
		+ "scenario suggests. " + NotAdvice;

	/// <summary>The note shown for a given calculator kind, falling back to the general one.</summary>
	public static string For(string kind) => kind switch
	{
		CalculatorKinds.Mortgage => Mortgage,
		CalculatorKinds.Refinance => Refinance,
		CalculatorKinds.AutoLoan => Auto,
		CalculatorKinds.CardPayoff => CardPayoff,
		CalculatorKinds.DebtPayoff => DebtPayoff,
		CalculatorKinds.SavingsGoal => SavingsGoal,
		CalculatorKinds.Growth => Growth,
		CalculatorKinds.Dividends => Dividends,
		CalculatorKinds.Portfolio => Portfolio,
		_ => NotAdvice,
	};
}
