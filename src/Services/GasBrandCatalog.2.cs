/*
 * Holds a fixed table that pairs each fuel brand with its rewards program and a typical member
 * discount in cents per gallon.
 */
namespace CynoVo.Services;

/// <summary>
/// Fuel brands, their rewards programs, and the member discount (cents/gal)
/// each typically runs.
/// </summary>
public static class GasBrandCatalog
{
    /// <summary>
    /// TypicalDiscountCents is in cents per gallon, so 5m means five cents off each gallon and 0m
    /// means no discount.
    /// </summary>
    public record BrandProgram(string Brand, string Program, decimal TypicalDiscountCents);

    /// <summary>
    /// readonly stops the field from being reassigned but still lets its elements be replaced, and
    /// the last entry has an empty Program string.
    /// </summary>
    public static readonly BrandProgram[] Brands =
    {
        new("Shell", "Fuel Rewards", 5m),
        new("Exxon / Mobil", "Exxon Mobil Rewards+", 3m),
        new("BP / Amoco", "earnify", 5m),
        new("Chevron / Texaco", "Chevron Texaco Rewards", 3m),
        new("Circle K", "Inner Circle", 3m),
        new("Speedway", "Speedy Rewards", 3m),
        new("Wawa", "Wawa Rewards", 0m),
        new("RaceTrac", "RaceTrac Rewards", 3m),
        new("QuikTrip", "QT Rewards", 3m),
        new("Costco", "Member pricing", 0m),
        new("Sam's Club", "Member pricing", 0m),
        new("Kroger Fuel", "Kroger Fuel Points", 10m),
        new("Publix (partner)", "Publix Club", 0m),
        new("Murphy USA", "Murphy Drive Rewards", 3m),
        new("7-Eleven", "7Rewards", 3m),
        new("Other / independent", "", 0m),
    };
}
