/*
 * Wraps one parsed trade for review, with an include flag that starts on and a buy or sell side
 * that starts from the trade's action and that the user can toggle. Display strings derive from
 * the trade, and toggling IsSell refreshes both action labels.
 */
using CynoVo.Services;
using CynoVo.Services.Import;
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace CynoVo.ViewModels
{
    public partial class TradeRowViewModel : ObservableObject
    {
        public TradeRowViewModel(ParsedTrade trade)
        {
            Trade = trade;
            _isSell = TradeActions.IsSale(trade.Action);
            _include = true;
        }

        public ParsedTrade Trade { get; }

        [ObservableProperty] private bool _include;

        public bool MovesMoney => TradeActions.MovesMoney(Trade.Action);

        [ObservableProperty] private bool _isSell;

        public string DateDisplay => Trade.At.ToString("MMM d, yyyy");
        public string Symbol => Trade.Symbol;
        public string Name => Trade.Name;
        public string AssetClass => Trade.AssetClass;
        public string QuantityDisplay => Trade.Quantity.ToString("0.########");
        /// <summary>
        /// Formats to four decimals, then trims trailing zeros and a bare separator, so $12.5000
        /// becomes $12.5 and $3.0000 becomes $3.
        /// </summary>
        public string PriceDisplay => Trade.Price.ToString("C4").TrimEnd('0').TrimEnd('.');
        public string ValueDisplay => Trade.GrossValue.ToString("C");
        public string Reason => Trade.Reason;
        /// <summary>
        /// Actions that move no money ignore IsSell: a split reads by its quantity sign, and
        /// anything else shows Received.
        /// </summary>
        public string ActionDisplay => MovesMoney
            ? (IsSell ? "Sell" : "Buy")
            : TradeActions.IsSplit(Trade.Action)
                ? (Trade.Quantity < 0 ? "Split out" : "Split in")
                : "Received";

        /// <summary>
        /// Unlike ActionDisplay, this passes the raw action text through for actions that move no
        /// money.
        /// </summary>
        public string Action => MovesMoney
            ? (IsSell ? "Sell" : "Buy")
            : Trade.Action;

        public bool NeedsAttention => Trade.Confidence < 0.6;
        partial void OnIsSellChanged(bool value)
        {
            OnPropertyChanged(nameof(ActionDisplay));
            OnPropertyChanged(nameof(Action));
        }
    }
}
