namespace CynoVo.Services;

/// <summary>What a chart counts; see <see cref="Labels.Of(ChartMeasure)"/>.</summary>
public enum ChartMeasure { Spent, Earned, Net, Count, AverageSpend, LargestSpend }

/// <summary>What a chart groups by; <see cref="None"/> means no split.</summary>
public enum ChartDimension { None, Month, Week, DayOfWeek, HourOfDay, Category, Merchant, Account, PaymentMethod, Scope, Source, State }
