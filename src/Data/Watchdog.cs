/*
 * Immutable receipt records: a receipt holds a read-only item list with quantity, optional unit
 * price and line total.
 */
using System;
using System.Collections.Generic;

namespace CynoVo.Data;

public sealed record WatchdogReceipt(
    long Id, string Store, DateTime PurchasedAt,
    IReadOnlyList<WatchdogItem> Items);

public sealed record WatchdogItem(
    string Uuid, string Name, decimal Quantity, decimal? UnitPrice,
    decimal LineTotal, bool HasChildren);
