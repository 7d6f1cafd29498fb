namespace CynoVo.Services.Calculators;

/// <summary>How a figure, a breakdown line or a chart series reads: the switch in
/// <see cref="CalcFigure.Display"/> goes by it, and anything it does not name reads as a count.</summary>
public enum FigureFormat { Money, Percent, Months, Years, Date, Units, Count }

/// <summary>What kind of input a form field is, and so which control the page lays out for it.</summary>
public enum FieldKind { Money, Integer, Percent, Text, Toggle, Choice, Date }

/// <summary>How much an input problem matters: a blocker stops the result, a caution only warns.</summary>
public enum IssueLevel { Blocker, Caution }

/// <summary>How often in a year interest or a return is added. Saved by name, so add rather than rename.</summary>
public enum Compounding { Daily, Monthly, Quarterly, SemiAnnual, Annual }

/// <summary>How often a holding pays its dividend. Saved by name, so add rather than rename.</summary>
public enum PayoutFrequency { Monthly, Quarterly, SemiAnnual, Annual }
