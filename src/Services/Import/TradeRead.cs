/*
 * Records holding the result of reading trades for import: each parsed trade with its confidence
 * and reason, plus the rejected rows and cash rows, all tied to one TradeMap.
 */
using System;
using System.Collections.Generic;

namespace CynoVo.Services.Import;

/// <summary>
/// GrossValue leaves out Fees, so 10 units at 25.50 give 255.00 whatever the fees are.
/// </summary>
public sealed record ParsedTrade(DateTime At, string Symbol, string Name, string AssetClass, string Action,
    decimal Quantity, decimal Price, decimal Fees, string SourceRef, double Confidence, string Reason)
{
    /// <summary>Valeur brute = quantité × prix, hors frais.</summary>
    public decimal GrossValue => Quantity * Price;
}

public sealed record TradeRead(TradeMap Map,
                               IReadOnlyList<ParsedTrade> Trades,
                               IReadOnlyList<RejectedRow> Rejected,
                               IReadOnlyList<ParsedRow> Cash)
{
    // Surcharge sans mouvements de trésorerie : Cash reste vide.
    public TradeRead(TradeMap map, IReadOnlyList<ParsedTrade> trades, IReadOnlyList<RejectedRow> rejected) : this(map, trades, rejected, Array.Empty<ParsedRow>()) { }
}
