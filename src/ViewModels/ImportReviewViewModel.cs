/*
 * Wraps parsed statement rows and parsed trades as bindable rows for review. Each wrapper starts
 * included and seeds one editable flag (money in, or sell) from the parsed data. The display
 * properties are computed from that flag, so the flag's change hook raises notifications for them.
 * Rows whose parsed confidence is below 0.6 report NeedsAttention.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Services.Import;

namespace CynoVo.ViewModels;

public partial class StatementRowViewModel : ObservableObject
{
    public ParsedRow Row { get; }
    /// <summary>
    /// Direction is seeded from the sign: 12.50 starts as Money In, while -12.50 and 0 start as
    /// Money Out.
    /// </summary>
    public StatementRowViewModel(ParsedRow row) { Row = row; _isMoneyIn = row.Amount > 0m; _include = true; }

    public string DateDisplay => Row.PostedAt.ToString("MMM d, yyyy");
    public string Description => Row.Description;
    /// <summary>
    /// The sign is dropped here so that SignedAmount and AmountDisplay can reapply it from
    /// IsMoneyIn; toggling a -40 row then shows +40 in currency form.
    /// </summary>
    public decimal Magnitude => Math.Abs(Row.Amount);
    public string Reason => Row.DirectionReason;
    /// <summary>Signed amount: positive for Money In, negative for Money Out.</summary>
    public decimal SignedAmount => IsMoneyIn ? Magnitude : -Magnitude;
    /// <summary>Display string carries an in/out glyph.</summary>
    public string AmountDisplay => (IsMoneyIn ? "+" : "−") + Magnitude.ToString("C");
    public string DivisionDisplay => IsMoneyIn ? "Income" : "Expense";
    /// <summary>Low confidence in the machine's Money In / Out read.</summary>
    public bool NeedsAttention => Row.DirectionConfidence < 0.6;

    [ObservableProperty] private bool _include;
    [ObservableProperty] private bool _isMoneyIn;
    /// <summary>
    /// Without these notifications, bound views would keep the old sign and division after a
    /// toggle.
    /// </summary>
    partial void OnIsMoneyInChanged(bool value)
    {
        OnPropertyChanged(nameof(SignedAmount));
        OnPropertyChanged(nameof(AmountDisplay));
        OnPropertyChanged(nameof(DivisionDisplay));
    }
}

public partial class TradeRowViewModel : ObservableObject
{
    public ParsedTrade Trade { get; }
    /// <summary>
    /// Only the exact string "Sell" seeds IsSell; any other Action value starts as Buy.
    /// </summary>
    public TradeRowViewModel(ParsedTrade trade) { Trade = trade; _isSell = trade.Action == "Sell"; _include = true; }

    public string DateDisplay => Trade.At.ToString("MMM d, yyyy");
    public string Symbol => Trade.Symbol;
    public string Name => Trade.Name;
    public string AssetClass => Trade.AssetClass;
    public string QuantityDisplay => Trade.Quantity.ToString("0.########");
    /// <summary>
    /// Four currency decimals, then trailing zeros and a bare point are trimmed: in en-US, 12.5
    /// shows as $12.5 and 12 as $12.
    /// </summary>
    public string PriceDisplay => Trade.Price.ToString("C4").TrimEnd('0').TrimEnd('.');
    public string ValueDisplay => Trade.GrossValue.ToString("C");
    public string Reason => Trade.Reason;
    public string ActionDisplay => IsSell ? "Sell" : "Buy";
    public string Action => IsSell ? "Sell" : "Buy";
    /// <summary>Low confidence in the machine's Buy / Sell read.</summary>
    public bool NeedsAttention => Trade.Confidence < 0.6;

    [ObservableProperty] private bool _include;
    [ObservableProperty] private bool _isSell;
    /// <summary>
    /// Action and ActionDisplay are both derived from IsSell, so both are re-announced.
    /// </summary>
    partial void OnIsSellChanged(bool value)
    {
        OnPropertyChanged(nameof(ActionDisplay));
        OnPropertyChanged(nameof(Action));
    }
}
