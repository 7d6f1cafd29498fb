namespace CynoVo.Models;

// The closed sets the models are typed by. Those stored in the database are stored by name.

/// <summary>What an account is; see <see cref="Account.IsDepository"/> and <see cref="Account.IsDebt"/>.</summary>
public enum AccountKind { Checking, Savings, Cash, CreditCard, Loan, Investment }

/// <summary>What a ledger row is, as money: the classifier's verdict or the user's.</summary>
public enum MoneyKind { Unknown, Income, Expense, Transfer, Savings, Debt }

/// <summary>Where a ledger row came from (the LedgerEntries.SourceKind column).</summary>
public enum LedgerSource { Manual, Receipt, Income, Csv, Pdf, Statement, Plaid }

/// <summary>Where a piece of evidence for a transaction came from, in rising order of trust.</summary>
public enum EvidenceOrigin { Scan, Manual, Statement, Bank }

/// <summary>How pressing an alert is, least first.</summary>
public enum AlertSeverity { Notice, Warning, Urgent }

/// <summary>How a paycheck allocation's Value is read.</summary>
public enum AllocationMode { Percent, Amount }

/// <summary>Where a paycheck allocation sends its money.</summary>
public enum AllocationTarget { Savings, Goal, Debt, Category }

/// <summary>Whether a custom-day bill's days come round again, and how.</summary>
public enum CustomRepeat { Never, Monthly, Yearly }

/// <summary>Which way a chart's values read: as plain amounts, as gains, or as rises and falls.</summary>
public enum ChartDirection { Neutral, Positive, RiseAndFall }

/// <summary>A tile's width; the value is its column span.</summary>
public enum TileWidth { Small = 1, Medium = 2, Wide = 3, Full = 4 }

/// <summary>A tile's height; the value is its row span.</summary>
public enum TileHeight { Short = 1, Tall = 2 }

/// <summary>A tile is a built-in page's cell (content) or one metric.</summary>
public enum WidgetKind { Content, Metric }

/// <summary>What a kind of visual needs to carry; see <see cref="Visuals.Shape"/>.</summary>
public enum VisualShape { Single, Categories, Series, Dated, Regions }

/// <summary>
/// The ways a widget can be drawn. <see cref="Visuals.ChartLibrary"/> takes every member from
/// <see cref="Columns"/> (8) on, so the order is fixed.
/// </summary>
public enum VisualType
{
    StatCard, Donut, Gauge, Bars, Trend, Pictograph, Split, Ranking,
    Columns, GroupedColumns, StackedColumns, Combination, CurvedBars, TriangleBars, CircularBars,
    RadialHistogram, Histogram, Tornado, Pyramid, Pie, HalfCircles, Bubbles, ProportionalArea,
    LineChart, SteppedLine, Spline, Timeline, ProcessCycle, PictorialFraction, RegionMap, WeekPlanner,
}
