/*
 * Shows one consent purpose as a row. The tick and the state text are read back from the consent
 * ledger when the row is built and after each Give or Withdraw, so the row shows what the ledger
 * holds.
 */
using CynoVo.Data;
using CynoVo.Services.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>One purpose in Settings ▸ Consent: the wording agreed to, where it stands, and the switch.</summary>
public partial class ConsentRow : ObservableObject
{
    private readonly Db _db;

    public ConsentRow(Db db, string purpose)
    {
        _db = db;
        Purpose = purpose;
        Refresh();
    }

    public string Purpose { get; }
    public string Wording => ConsentLedger.Wording[Purpose].Wording;

    [ObservableProperty] private bool _isGiven;
    [ObservableProperty] private string _state = "";

    public void Refresh()
    {
        IsGiven = ConsentLedger.HasConsent(_db, Purpose);
        State = ConsentLedger.Describe(_db, Purpose);
    }

    [RelayCommand]
    private void Give()
    {
        // Records the agreement first, then rereads both fields, because the ledger decides
        // IsGiven and State.
        ConsentLedger.Record(_db, Purpose, true);
        Refresh();
    }

    [RelayCommand]
    private void Withdraw()
    {
        ConsentLedger.Withdraw(_db, Purpose);
        Refresh();
    }
}
