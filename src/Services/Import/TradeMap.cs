namespace CynoVo.Services.Import;

/// <summary>
/// The columns of a brokerage statement's trade table, located offline.
/// </summary>
public sealed class TradeMap
{
    public int HeaderRow { get; init; } = -1;
    public int Symbol { get; init; } = -1;
    public int Name { get; init; } = -1;
    public int Action { get; init; } = -1;
    public int Quantity { get; init; } = -1;
    public int Price { get; init; } = -1;
    public int Amount { get; init; } = -1;
    public int Date { get; init; } = -1;

    /// <summary>Any extra fee columns the statement itemises (commission, SEC fee, …).</summary>
    public int[] FeeColumns { get; init; } = Array.Empty<int>();

    /// <summary>
    /// A symbol is always required, plus either a quantity or an amount. When quantity is missing
    /// it has to be derived elsewhere.
    /// </summary>
    public bool IsUsable => Symbol >= 0 && (Quantity >= 0 || Amount >= 0);

    /// <summary>True when the table has no quantity column, so quantity has to be derived.</summary>
    public bool DerivesQuantity => Quantity < 0;
}
