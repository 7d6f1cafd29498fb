namespace CynoVo.Services;

/// <summary>
/// Which fuel chains run their own points program, with the program name and a rough typical
/// discount in cents per gallon. Actual discounts vary by station.
/// </summary>
public static class GasBrandCatalog
{
    /// <summary>
    /// TypicalDiscountCents is cents per gallon, so 10 means $0.10 off a gallon.
    /// </summary>
    public record BrandProgram(string Brand, string Program, decimal TypicalDiscountCents);

    /// <summary>
    /// A discount of 0 means no typical per-gallon figure, such as member pricing. The last entry
    /// is a catch-all with an empty program name.
    /// </summary>
    public static readonly BrandProgram[] Brands =
    [
        new("Shell", "Fuel Rewards", 5),
        new("Exxon / Mobil", "Exxon Mobil Rewards+", 3),
        new("BP / Amoco", "earnify", 5),
        new("Chevron / Texaco", "Chevron Texaco Rewards", 3),
        new("Circle K", "Inner Circle", 3),
        new("Speedway", "Speedy Rewards", 3),
        new("Wawa", "Wawa Rewards", 0),
        new("RaceTrac", "RaceTrac Rewards", 3),
        new("QuikTrip", "QT Rewards", 3),
        new("Costco", "Member pricing", 0),
        new("Sam's Club", "Member pricing", 0),
        new("Kroger Fuel", "Kroger Fuel Points", 10),
        new("Publix (partner)", "Publix Club", 0),
        new("Murphy USA", "Murphy Drive Rewards", 3),
        new("7-Eleven", "7Rewards", 3),
        new("Other / independent", "", 0)
    ];
}
