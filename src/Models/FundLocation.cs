using System;

namespace CynoVo.Models;

/// <summary>
/// Where a share of a goal's money actually sits.
///
/// A goal has one number — saved so far — but that number is made of real things: cash in
/// a drawer, a savings account, a brokerage, someone's retirement account. They don't all
/// cost the same to get at, and that's the whole point of keeping them separate.
/// </summary>
public class FundLocation
{
    public long Id { get; set; }
    /// <summary>
    /// Points at Goal.Id; a goal holds at most MaxPerGoal of these.
    /// </summary>
    public long GoalId { get; set; }

    /// <summary>One of the kinds in <see cref="FundLocationKinds"/>.</summary>
    public string Kind { get; set; } = "Bank account";

    /// <summary>What it actually is — "Everyday", "The jar on the mantel", a brokerage name. The
    /// free text is yours.</summary>
    public string Name { get; set; } = "";

    /// <summary>Why part of the money ended up here.</summary>
    public string Note { get; set; } = "";

    /// <summary>The fraction of the goal this location holds, 0..1.</summary>
    public double Share { get; set; }

    /// <summary>
    /// Display order only; it does not affect AmountOf.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>How much of <paramref name="saved"/> this location holds.</summary>
    public decimal AmountOf(decimal saved) => Math.Round(saved * (decimal)Share, 2);
}

/// <summary>
/// The kinds of place, and — the point of having the list — what each one costs to draw
/// from.
///
/// The liquidity delay is a rule of thumb about how long turning the asset into cash takes,
/// not a prediction.
/// </summary>
public static class FundLocationKinds
{
    /// <summary>
    /// Kind strings are stored as-is, so these texts must stay stable once saved.
    /// </summary>
    public const string Bank = "Bank account";
    public const string Cash = "Physical cash";
    public const string Brokerage = "Stock portfolio";
    public const string Retirement = "Retirement account";
    public const string Crypto = "Crypto";
    public const string Metals = "Precious metals";
    public const string RealEstate = "Property";
    public const string Other = "Somewhere else";

    /// <summary>How many places one goal may be split across.</summary>
    public const int MaxPerGoal = 20;

    /// <summary>
    /// The picker order; Other last as the catch-all.
    /// </summary>
    public static readonly string[] All =
    {
        Bank, Cash, Brokerage, Retirement, Crypto, Metals, RealEstate, Other,
    };

    /// <summary>
    /// An unlisted kind, including stored text that no longer matches a constant, reads "unknown"
    /// rather than failing.
    /// </summary>
    public static string Liquidity(string kind) => kind switch
    {
        Cash => "instant",
        Bank => "same day",
        Brokerage or Crypto => "a few days",
        Metals => "days, and at whatever price you can get",
        Retirement => "weeks, and usually with a penalty",
        RealEstate => "months",
        _ => "unknown",
    };

    /// <summary>
    /// Anything unrecognised, Other included, falls back to the box icon.
    /// </summary>
    public static string Icon(string kind) => kind switch
    {
        Bank => "🏦",
        Cash => "💵",
        Brokerage => "📈",
        Retirement => "🪺",
        Crypto => "🪙",
        Metals => "🥇",
        RealEstate => "🏠",
        _ => "📦",
    };
}
