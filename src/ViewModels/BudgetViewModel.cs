using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Services;
using CynoVo.Models;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace CynoVo.ViewModels;

public partial class BudgetRow: ObservableObject
{
    public long Id { get; init; }
    public string Category { get; init; } = "";
    public decimal Limit { get; init; }
    public decimal Spent { get; init; }
    // Rollover (B9): whether the unspent part carries into next month, and the amount rolled.
    public bool Rollover { get; init; }
    public decimal RolloverAmount { get; init; }
    /// <summary>What the meter measures against: this month's limit plus whatever rolled over.</summary>
    public decimal EffectiveLimit => Limit + (Rollover ? RolloverAmount : 0m);
    public decimal Remaining => EffectiveLimit - Spent;
    /// <summary>
    /// Strictly greater, so spending exactly the effective limit is not over.
    /// </summary>
    public bool IsOver => Spent > EffectiveLimit;
    public double SpentValue => (double)Spent;
    /// <summary>
    /// Floors the meter's maximum at 0.01 when the effective limit is zero or negative.
    /// </summary>
    public double LimitValue => (double)Math.Max(EffectiveLimit, 0.01m); // avoid a zero-width meter
    /// <summary>
    /// The rollover note appears only when the rolled amount is positive.
    /// </summary>
    public string LimitText => Rollover && RolloverAmount > 0m ? $"{EffectiveLimit:C0}  (incl. {RolloverAmount:C0} rollover)" : EffectiveLimit.ToString("C0");
    public string SpentText => Spent.ToString("C0");
    public string SpentOfText => $"{Spent:C0} of {LimitText}";
    /// <summary>
    /// Shows the magnitude with a word, e.g. 250 limit and 280 spent reads "30 over". Exactly zero
    /// reads "left".
    /// </summary>
    public string RemainingText => (Remaining >= 0 ? Remaining : -Remaining).ToString("C0") + (Remaining >= 0 ? " left" : " over");
    public string RolloverText => Rollover ? "↻ rolls over" : "";
}

/// <summary>One budget suggestion, shaped as a grid row: the suggested figure, what the category ran
/// in a typical and in its worst month, and (B14) the change against what was already set.</summary>
public sealed class SuggestionRow
{
    public required BudgetSuggestion Suggestion { get; init; }
    public string Category => Suggestion.Category;
    public string Suggested => Suggestion.Suggested.ToString("C0");
    public string Typical => $"typical month {Suggestion.TypicalMonth:C0}";
    public string Highest => $"worst month {Suggestion.HighestMonth:C0}";
    public string Months => $"{Suggestion.MonthsSeen} month(s) of records";
    public string Change => Suggestion.ChangeDisplay;
    public bool IsChange => Suggestion.IsChange;
}

/// <summary>One row of the paycheck-allocation rule grid (B17/B18) — a deposit cut off before it's spent.</summary>
public sealed class AllocationRow
{
    public required PaycheckAllocation Allocation { get; init; }
    public required string Label { get; init; }
    public long Id => Allocation.Id;
    public string Icon => Allocation.TargetKind switch
    {
        AllocationTarget.Savings => "🏦",
        AllocationTarget.Goal => "🎯",
        AllocationTarget.Debt => "💳",
        _ => "🧾",
    };
    public string Rule => Allocation.Mode == AllocationMode.Percent
        ? $"{Allocation.Value:0.#}% of each pay"
        : $"{Allocation.Value:C0} of each pay";
    /// <summary>
    /// An empty Source means the rule applies to every paycheck.
    /// </summary>
    public string Applies => Allocation.Source.Length > 0 ? "only " + Allocation.Source : "every paycheck";
}
