namespace CynoVo.Services;

/// <summary>
/// A storefront category the map can show: its name, the icon on its chip, the Overpass clause
/// that matches it, and whether the map shows it by default.
/// </summary>
/// <param name="Name">The category's name.</param>
/// <param name="Icon">The icon shown on the category's chip.</param>
/// <param name="OverpassClause">The Overpass clause that matches the category's elements.</param>
/// <param name="DefaultOn">Whether the map shows the category by default.</param>
public record StoreCategory(string Name, string Icon, string OverpassClause, bool DefaultOn);
