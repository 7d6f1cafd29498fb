using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>
/// The cards page: each card in the wallet with this month's spend on it (the receipts charged to
/// it), its limit, how much of the limit its account uses, and what it earns where.
/// </summary>
public partial class CardsViewModel : ObservableObject
{
    private readonly Db _db;

    public ObservableCollection<CardRow> Cards { get; } = new();
    [ObservableProperty] private bool _hasCards;

    public CardsViewModel(Db db)
    {
        _db = db;
        Refresh();
    }

    public void Refresh()
    {
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var receipts = _db.GetReceipts(month, month.AddMonths(1));
        var accounts = _db.GetAccounts(true);
        Cards.Clear();
        foreach (var card in _db.GetCards())
        {
            var account = accounts.FirstOrDefault(a => a.CardId == card.Id);
            Cards.Add(new CardRow
            {
                Card = card,
                SpendMonthDisplay = receipts.Where(r => r.CardId == card.Id).Sum(r => r.Total).ToString("C"),
                LimitDisplay = card.CreditLimit is > 0 ? card.CreditLimit.Value.ToString("C0") : "—",
                // The account's balance against its limit, as a percentage.
                UtilizationPct = (double)((account?.Utilization ?? 0m) * 100m),
                RatesDisplay = string.Join(" · ", RewardsCatalog.SpendCategories
                    .Select(c => $"{RewardsCatalog.RateFor(card, c):0.##}% {c.ToLowerInvariant()}")),
            });
        }
        HasCards = Cards.Count > 0;
    }
}
