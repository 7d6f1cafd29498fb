using System;

namespace CynoVo.Models;

/// <summary>
/// A "price" is one row of a receipt: what an item cost, where, and when. These are shelf prices,
/// about things outside this ledger, which is why none of them belong in any total.
/// </summary>
public record PriceObservation(string Store, string Item, decimal Price, DateTime Seen);
