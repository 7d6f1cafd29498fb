using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Data;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>
/// Your plan. Shows what you are on and lets you move.
///
/// Until a payment provider is wired up this is honest about it: there is no
/// checkout here, just the plan, the limit, and a clear note.
/// </summary>
public partial class PlanViewModel : ObservableObject
{
    private readonly Db _db;

    public PlanViewModel(Db db)
    {
        _db = db;
        // Fill the plan fields now so the page has its name, summary and document line before it
        // first draws.
        Refresh();
    }

    /// <summary>True only in the sandbox profile.</summary>
    public bool IsSandboxProfile => !AppPaths.IsLive;

    [ObservableProperty] private string _planName = "";
    [ObservableProperty] private string _planSummary = "";
    [ObservableProperty] private string _documentLine = "";
    [ObservableProperty] private string _status = "";

    /// <summary>The paid ladder. The trial is not bought, it just runs out.</summary>
    public PlanCard[] Tiers { get; } = new[]
    {
        new PlanCard("Free trial", "14 days, $0",
            new[] { "Everything unlocked", "No document limit" }, PlanTier.Trial),
        new PlanCard("Basic", $"${3.99m}/mo",
            new[] { "The whole app", $"Up to {500} documents" }, PlanTier.Basic),
    };

    public void Refresh()
    {
        var plan = Entitlements.Current(_db);
        PlanName = plan.Name;
        PlanSummary = plan.Summary;

        var count = 0;
        // If counting fails, the count stays 0 and the document line still shows.
        try { count = _db.CountDocuments(); } catch { }
        var cap = plan.DocumentLimit;
        // A null limit means no ceiling. With 1234 documents and a cap of 500 this reads "1,234 of
        // 500 documents used." in an English culture.
        DocumentLine = cap is int n
            ? $"{count:N0} of {n:N0} documents used."
            : $"{count:N0} documents filed, no ceiling.";
    }

    [RelayCommand]
    private void Choose(PlanCard card)
    {
        // The trial is never chosen, only run out, so its card and a null card do nothing.
        if (card is null || card.Tier == PlanTier.Trial) return;

        // Only in the sandbox can a tier actually be granted. In the real profile
        // nothing can be unlocked without a purchase, so the button says so rather
        // than pretending.
        if (IsSandboxProfile)
        {
            Entitlements.Activate(_db, card.Tier);
            // Reload so the name and document line reflect the tier just granted.
            Refresh();
            Status = $"Sandbox: {card.Name} activated so the limits can be tested. No money involved.";
        }
        else
        {
            Status = $"{card.Name} will be purchasable once checkout is wired up. " +
                     "Until then your trial terms continue.";
        }
    }

    [RelayCommand]
    private void ResetPlan()
    {
        // Sandbox only. "Go back to the trial" is meaningful here, and exactly
        // what someone testing the trial expiry wants.
        if (!IsSandboxProfile) return;
        Entitlements.ClearPlan(_db);
        Refresh();
        Status = "Back on the trial clock.";
    }
}
