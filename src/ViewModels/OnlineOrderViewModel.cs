using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>
/// The assisted import for a single online order: its confirmation (the email or the order
/// page) is pasted in and read the way a receipt is, the store, date and total are checked on
/// screen, and the order is filed under Receipts with its items.
/// </summary>
public partial class OnlineOrderViewModel : ObservableObject
{
    private readonly Db _db;
    private readonly Action _onSaved;

    public OnlineOrderViewModel(Db db, Action onSaved)
    {
        _db = db;
        _onSaved = onSaved;
    }

    public string[] ScopeChoices { get; } = { "Personal", "Business" };

    /// <summary>The items read from the pasted text; they are filed with the order.</summary>
    public ObservableCollection<ReceiptItem> Items { get; } = new();

    [ObservableProperty] private string _orderText = "";
    [ObservableProperty] private string _store = "";
    [ObservableProperty] private DateTime _orderedAt = DateTime.Today;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private string _scope = "Personal";
    [ObservableProperty] private string _statusMessage = "Paste the order's confirmation, then check the store, date and total.";

    private Receipt? _read;

    /// <summary>Each paste is read at once; the fields stay editable afterwards.</summary>
    partial void OnOrderTextChanged(string value)
    {
        _read = ReceiptParser.Parse(value);
        Store = _read.Store == "Unknown store" ? "" : _read.Store;
        OrderedAt = _read.PurchasedAt;
        Total = _read.Total;
        Scope = _db.GetMerchantScope(_read.Store) ?? Scope;
        Items.Clear();
        foreach (var item in _read.Items)
        {
            Items.Add(item);
        }

        StatusMessage = $"Read {Items.Count} item(s) — check the figures, then save.";
    }

    [RelayCommand]
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(Store) || Total <= 0m)
        {
            StatusMessage = "An order needs the store it came from and a total above zero.";
            return;
        }

        var (allowed, reason) = Entitlements.CanAddDocument(_db);
        if (!allowed)
        {
            StatusMessage = reason;
            return;
        }

        var receipt = _read ?? new Receipt { RawText = OrderText };
        receipt.Store = Store.Trim();
        receipt.PurchasedAt = OrderedAt;
        receipt.Total = Total;
        receipt.Scope = Scope;
        receipt.CreatedAt = DateTime.Now;
        MerchantCategorizer.Apply(_db, receipt);

        // Checked before the insert, or the order would always match itself.
        var duplicate = _db.HasLikelyDuplicate(receipt.Store, receipt.Total, receipt.PurchasedAt);
        _db.InsertReceipt(receipt);

        // Clearing the text empties the form for the next order.
        OrderText = "";
        StatusMessage = $"Order from {receipt.Store} for {receipt.Total:C} filed under Receipts"
            + (duplicate ? " — a receipt like it was already filed, check it isn't there twice." : ".");
        _onSaved();
    }
}
