/*
 * Shapes finance records into read-only rows for binding. BudgetRow takes its values once through
 * init-only properties and works out the effective limit, the remaining amount, the display
 * strings and the bar colour each time one of them is read. SuggestionRow and AllocationRow wrap a
 * model object and format its fields as text. The rows share no state.
 */
using System;
using System.Linq;
using System.Windows.Media;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace CynoVo.ViewModels;

/// <summary>One saved budget category for the current month.</summary>
public class BudgetRow : ObservableObject
{
    public long Id { get; init; }
    public string Category { get; init; } = "";
    public decimal Limit { get; init; }
    public decimal Spent { get; init; }
    public bool Rollover { get; init; }
    public decimal RolloverAmount { get; init; }

    /// <summary>This month's limit plus any carried-over amount — what you can actually spend.</summary>
    public decimal EffectiveLimit => Limit + (Rollover ? RolloverAmount : 0m);

    public decimal Remaining => EffectiveLimit - Spent;
    public bool IsOver => Spent > EffectiveLimit;

    public double SpentValue => (double)Spent;
    /// <summary>
    /// The limit is never below 0.01, so a bar maximum is never zero or negative: a limit of 0
    /// gives 0.01.
    /// </summary>
    public double LimitValue => (double)Math.Max(EffectiveLimit, 0.01m);
    public string LimitText => Rollover && RolloverAmount > 0
        ? $"{EffectiveLimit:C0}  (incl. {RolloverAmount:C0} rollover)"
        : $"{EffectiveLimit:C0}";
    public string SpentText => $"{Spent:C0}";
    public string SpentOfText => $"{Spent:C0} of {LimitText}";
    /// <summary>
    /// The sign is dropped and the wording carries it instead: with an effective limit of 100 and
    /// 130 spent, Remaining is -30, which reads as 30 in currency with no decimals, followed by "
    /// over".
    /// </summary>
    public string RemainingText => (Remaining >= 0 ? Remaining : -Remaining).ToString("C0")
                                 + (Remaining >= 0 ? " left" : " over");
    public string RolloverText => Rollover ? "↻ rolls over" : "";

    public Brush BarBrush
    {
        get
        {
            // With an effective limit of zero or less the fill counts as 100%, so the bar is red
            // if anything was spent and amber if not. For example, 90 spent of 100 gives 0.9,
            // which is amber. Each read returns a new brush.
            var pct = EffectiveLimit > 0 ? (double)(Spent / EffectiveLimit) : 1.0;
            var color = IsOver ? (Color)ColorConverter.ConvertFromString("#F87171")
                      : pct >= 0.85 ? (Color)ColorConverter.ConvertFromString("#FFB703")
                      : (Color)ColorConverter.ConvertFromString("#4ADE80");
            return new SolidColorBrush(color);
        }
    }
}

/// <summary>A suggested budget limit, with how it was worked out.</summary>
public sealed class SuggestionRow
{
    public required BudgetSuggestion Suggestion { get; init; }
    public string Category => Suggestion.Category;
    /// <summary>
    /// Amounts are shown in currency with no decimals.
    /// </summary>
    public string Suggested => Suggestion.Suggested.ToString("C0");
    public string Typical => $"typical month {Suggestion.TypicalMonth:C0}";
    public string Highest => $"worst month {Suggestion.HighestMonth:C0}";
    public string Months => $"{Suggestion.MonthsSeen} month(s) of records";
    public string Change => Suggestion.ChangeDisplay;
    public bool IsChange => Suggestion.IsChange;
}

/// <summary>A paycheck allocation, shaped for display — what happens, and which pay.</summary>
public sealed class AllocationRow
{
    public required PaycheckAllocation Allocation { get; init; }
    /// <summary>Already-resolved name of the account / category / goal it targets.</summary>
    public required string Label { get; init; }
    public long Id => Allocation.Id;
    /// <summary>
    /// Any target kind other than savings, goal or debt gets the receipt icon.
    /// </summary>
    public string Icon => Allocation.TargetKind switch
    {
        AllocationTarget.Savings => "🏦",
        AllocationTarget.Goal => "🎯",
        AllocationTarget.Debt => "💳",
        _ => "🧾"
    };
    /// <summary>
    /// Percent values show at most one decimal, so 12.5 stays "12.5%" and 10 shows as "10%". Fixed
    /// values are shown as currency.
    /// </summary>
    public string Rule => Allocation.Mode == AllocationMode.Percent
        ? $"{Allocation.Value:0.#}% of each pay"
        : $"{Allocation.Value:C0} of each pay";
    /// <summary>Which pay it fires on.</summary>
    public string Applies => Allocation.Source.Length > 0 ? $"only {Allocation.Source}" : "every paycheck";
}
