/*
 * Wraps one parsed statement row for review, letting the user exclude it or flip its direction
 * while the amount keeps its original magnitude. Flipping IsMoneyIn raises change notices for
 * every display that depends on the sign.
 */
using CynoVo.Services.Import;
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace CynoVo.ViewModels
{
    public partial class StatementRowViewModel : ObservableObject
    {
        [ObservableProperty]
        private  bool _include;

        [ObservableProperty]
        private bool _isMoneyIn;

        public StatementRowViewModel(ParsedRow row)
        {
            Row = row;
            // A zero amount is not positive, so it starts out as money out and shows as an
            // expense.
            _isMoneyIn = row.Amount > 0;
            _include = true;
        }

        public ParsedRow Row { get; }
        public string DateDisplay => Row.PostedAt.ToString("MMM d, yyyy");
        public string Description => Row.Description;
        public decimal Magnitude => Math.Abs(Row.Amount);
        public string Reason => Row.DirectionReason;
        public decimal SignedAmount => IsMoneyIn ? Magnitude : -Magnitude;
        public string AmountDisplay => (IsMoneyIn ? "+" : "−") + Magnitude.ToString("C");
        public string DivisionDisplay => IsMoneyIn ? "Income" : "Expense";
        /// <summary>
        /// Rows whose direction guess scored below 0.6 are flagged for the user to check.
        /// </summary>
        public bool NeedsAttention => Row.DirectionConfidence < 0.6;

        partial void OnIsMoneyInChanged(bool value)
        {
            OnPropertyChanged(nameof(SignedAmount));
            OnPropertyChanged(nameof(AmountDisplay));
            OnPropertyChanged(nameof(DivisionDisplay));
        }
    }
}
