/*
 * Turns chart measure and dimension enum values into the text shown for them, and supplies a
 * number format and an ordered flag for each. Every member is a static switch or comparison with
 * no shared state, so calls can happen in any order.
 */
namespace CynoVo.Services {

    /// <summary>Display text for the analytics axis/measure combo boxes.</summary>
    public static class Labels {
        /// <summary>
        /// Count is labelled "Transactions", and FormatFor gives it "N0" for a plain whole number,
        /// while every other measure uses "C0" for currency with no decimals. Any unlisted value
        /// falls back to "Spent" instead of throwing.
        /// </summary>
        public static string Of(ChartMeasure measure) => measure switch {
            ChartMeasure.Spent => "Spent",
            ChartMeasure.Earned => "Earned",
            ChartMeasure.Net => "Net",
            ChartMeasure.Count => "Transactions",
            ChartMeasure.AverageSpend => "Average spend",
            ChartMeasure.LargestSpend => "Largest spend",
            _ => "Spent"
        };

        /// <summary>
        /// Any unlisted dimension falls back to "Everything", the same label as All. Scope and
        /// Source get descriptive labels rather than their enum names.
        /// </summary>
        public static string Of(ChartDimension dimension) => dimension switch {
            ChartDimension.Month => "Month",
            ChartDimension.Week => "Week",
            ChartDimension.DayOfWeek => "Day of week",
            ChartDimension.HourOfDay => "Hour of day",
            ChartDimension.Category => "Category",
            ChartDimension.Merchant => "Merchant",
            ChartDimension.Account => "Account",
            ChartDimension.PaymentMethod => "Payment method",
            ChartDimension.Scope => "Personal / Business",
            ChartDimension.Source => "Where it came from",
            ChartDimension.State => "State",
            ChartDimension.All => "Everything",
            _ => "Everything"
        };

        /// <summary>Numeric format for the measure.</summary>
        public static string FormatFor(ChartMeasure measure) =>
            measure == ChartMeasure.Count ? "N0" : "C0";

        /// <summary>True for the dimensions that carry an obvious order (time +
        /// 24-hour clock), where reverse sorting genuinely means something.</summary>
        public static bool IsOrdered(ChartDimension dimension) => dimension is
            ChartDimension.Month or ChartDimension.Week
            or ChartDimension.DayOfWeek or ChartDimension.HourOfDay;
    }
}
