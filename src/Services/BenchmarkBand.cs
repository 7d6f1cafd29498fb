namespace CynoVo.Services;

/// <summary>Where a monthly spend sits against what a typical household in the cohort spends.</summary>
public enum BenchmarkBand { Unknown, WellBelow, Below, Average, Above, WellAbove }
