using System;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace CynoVo.Models;

/// <summary>
/// One price seen for an item at a store, and when it was seen.
/// </summary>
public record PriceObservation(string Store, string Item, decimal Price, DateTime Seen);
