/*
 * A view model for a bills screen. It pages a calendar one month at a time, lists what falls due
 * in the next 45 days, and offers detected recurring charges to confirm or mute. It also takes a
 * hand-entered bill through a small form. Each command that finishes its work calls Refresh, which
 * rebuilds all four collections and the headline figures from the Db for this Scope. Custom-day
 * picks live in CustomDayPicks, and any change to them or to the repeat choice rewrites the
 * plain-English summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

public partial class BillsViewModel : ObservableObject
{
    /// <summary>
    /// Read through GetBills and written through SaveBill and DeleteBill; it is also handed to the
    /// calendar and analytics services.
    /// </summary>
    private readonly Data.Db _db;
    /// <summary>
    /// Set on every bill created here and used to filter every read, so one instance only ever sees
    /// one scope's bills.
    /// </summary>
    public string Scope { get; }

    /// <summary>
    /// Always the first day of a month. AddMonths on day 1 stays on day 1, so paging never drifts
    /// or clamps.
    /// </summary>
    [ObservableProperty] private DateTime _month;
    [ObservableProperty] private string _monthLabel = "";

    public ObservableCollection<CalendarCell> Cells { get; } = new();
    public ObservableCollection<DueRow> Upcoming { get; } = new();
    public ObservableCollection<FoundRow> Found { get; } = new();
    public ObservableCollection<Models.Bill> Bills { get; } = new();

    // -- the figures above the calendar --
    [ObservableProperty] private string _dueSoonDisplay = "$0";
    [ObservableProperty] private string _nextBillDisplay = "—";
    [ObservableProperty] private string _monthlyLoadDisplay = "$0";
    [ObservableProperty] private string _netDisplay = "$0";
    [ObservableProperty] private string _basis = "";

    [ObservableProperty] private bool _hasFound;
    [ObservableProperty] private bool _hasUpcoming;
    [ObservableProperty] private bool _hasBills;

    // -- add one yourself --
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newAmount = "";
    [ObservableProperty] private string _newCategory = "";
    [ObservableProperty] private string _formStatus = "";
    [ObservableProperty] private bool _newAutoPay;

    /// <summary>
    /// A cadence change also raises change notifications for the three properties that depend on
    /// it, so the form switches between the date picker and the day strip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomDays), nameof(ShowsDueDate), nameof(DueLabel))]
    private string _newCadence;
    [ObservableProperty] private string _newDue;

    // How a custom schedule repeats once its days are picked. "Only these days"
    // is the one-shot case: those dates, never again. The yearly ones come back
    // every year on the same day.
    [ObservableProperty] private string _newRepeat;

    /// <summary>The days a custom bill is due on — picked on the date strip.</summary>
    public ObservableCollection<DateTime> CustomDayPicks { get; } = new();

    /// <summary>
    /// The order matters: the first entry is the default repeat, and RepeatOf matches labels
    /// against this table.
    /// </summary>
    private static readonly (Models.CustomRepeat Repeat, string Label)[] RepeatOptions =
    {
        (Models.CustomRepeat.Monthly, "Every month"),
        (Models.CustomRepeat.Yearly, "Every year"),
        (Models.CustomRepeat.Never, "Only these days"),
    };

    [ObservableProperty] private string _customDaysSummary = "No days picked yet.";

    public BillsViewModel(Data.Db db, string scope)
    {
        _db = db;
        Scope = scope;
        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        CategoryChoices = Services.SpendingAnalytics.CategoryNames(db);
        CadenceChoices = Models.Cadences.Choosable.Select(Models.Cadences.Label).ToList();
        RepeatChoices = RepeatOptions.Select(o => o.Label).ToList();
        // Backing fields are assigned directly here, so the generated change handlers do not run
        // before the rest of the object is ready.
        _newCadence = Models.Cadences.Label(Services.Cadence.Monthly);
        _newDue = DateTime.Today.ToString("yyyy-MM-dd");
        _newRepeat = RepeatOptions[0].Label;
        // The summary follows every add, remove and clear, including the Clear after a successful
        // AddBill.
        CustomDayPicks.CollectionChanged += (_, _) => DescribePicks();
        // Fills the collections once the choices and defaults are in place.
        Refresh();
    }

    public List<string> CategoryChoices { get; }
    public List<string> CadenceChoices { get; }
    public List<string> RepeatChoices { get; }

    /// <summary>
    /// FromLabel can yield null for an unknown label, and null is not Custom, so this is then
    /// false.
    /// </summary>
    public bool IsCustomDays => Models.Cadences.FromLabel(NewCadence) == Services.Cadence.Custom;
    public bool ShowsDueDate => !IsCustomDays;

    /// <summary>The picker date is the due date for a one-off bill and the next
    /// due day for a recurring one. A custom pattern has its days picked on the
    /// strip below the calendar instead.</summary>
    public string DueLabel =>
        Models.Cadences.FromLabel(NewCadence) == Services.Cadence.Once ? "DUE ON" : "NEXT DUE";

    partial void OnNewRepeatChanged(string value) => DescribePicks();

    /// <summary>Plain English for what has been picked so far.</summary>
    private void DescribePicks()
    {
        if (CustomDayPicks.Count == 0)
        {
            CustomDaysSummary = "No days picked yet.";
            return;
        }
        var schedule = new Models.CustomDaySchedule(RepeatOf(NewRepeat), CustomDayPicks);
        // Days[0] is what the summary reports as the first due day.
        CustomDaysSummary = $"{schedule.Describe()} · first due {schedule.Days[0]:d MMM yyyy}";
    }

    private static Models.CustomRepeat RepeatOf(string label)
    {
        // A label with no match falls through to Never, so it gives a one-shot schedule instead of
        // an error.
        foreach (var (repeat, name) in RepeatOptions)
            if (name == label) return repeat;
        return Models.CustomRepeat.Never;
    }

    [RelayCommand] private void PreviousMonth() { Month = Month.AddMonths(-1); Refresh(); }
    [RelayCommand] private void NextMonth() { Month = Month.AddMonths(1); Refresh(); }
    [RelayCommand] private void ThisMonth() { Month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); Refresh(); }

    [RelayCommand]
    private void Confirm(FoundRow row)
    {
        if (row == null) return;
        _db.SaveBill(Services.BillsCalendar.AsBill(row.Charge, Scope));
        FormStatus = $"{row.Merchant} added to your bills.";
        Refresh();
    }

    [RelayCommand]
    private void Mute(FoundRow row)
    {
        if (row == null) return;
        // The charge is stored as a muted bill rather than thrown away. It stays in Bills so it
        // can be unmuted, but it counts toward nothing.
        var bill = Services.BillsCalendar.AsBill(row.Charge, Scope);
        bill.IsMuted = true;
        _db.SaveBill(bill);
        FormStatus = $"{row.Merchant} muted — it will not be suggested again.";
        Refresh();
    }

    [RelayCommand]
    private void Unmute(Models.Bill bill)
    {
        if (bill == null) return;
        bill.IsMuted = false;
        _db.SaveBill(bill);
        Refresh();
    }

    [RelayCommand]
    private void DeleteBill(Models.Bill bill)
    {
        if (bill == null) return;
        _db.DeleteBill(bill.Id);
        Refresh();
    }

    [RelayCommand]
    private void AddBill()
    {
        var name = NewName.Trim();
        if (name.Length == 0) { FormStatus = "Give the bill a name."; return; }
        // A leading "$" is stripped, so "$12.50" parses as 12.50. Zero, negative or unparseable
        // amounts all get the same message.
        if (!decimal.TryParse(NewAmount.Replace("$", "").Trim(), out var amount) || amount <= 0)
        { FormStatus = "Enter what it costs."; return; }
        // An unrecognised cadence label is saved as Monthly.
        var cadence = Models.Cadences.FromLabel(NewCadence) ?? Services.Cadence.Monthly;
        var bill = new Models.Bill
        {
            Scope = Scope, Name = name, Category = NewCategory ?? "",
            Amount = amount, Cadence = cadence, IsAutoPay = NewAutoPay,
            Origin = "manual",
        };
        if (cadence == Services.Cadence.Custom)
        {
            if (CustomDayPicks.Count == 0)
            { FormStatus = "Pick the days it is due on the calendar."; return; }
            // Days picked anywhere, repeated on the cycle chosen.
            var schedule = new Models.CustomDaySchedule(RepeatOf(NewRepeat), CustomDayPicks);
            // The picks are stored as formatted text, and the first picked day becomes the anchor.
            bill.CustomDays = schedule.Format();
            bill.AnchorDate = schedule.Days[0];
        }
        else
        {
            // DateTime.TryParse accepts more than yyyy-MM-dd. The message names that format only
            // as the one to type.
            if (!DateTime.TryParse(NewDue, out var due))
            { FormStatus = cadence == Services.Cadence.Once
                ? "Enter the due date as yyyy-MM-dd." : "Enter the next due date as yyyy-MM-dd."; return; }
            // The time part is dropped, so the anchor is a plain date.
            bill.AnchorDate = due.Date;
        }
        _db.SaveBill(bill);
        // Say what actually happened. A once-off date that has already passed
        // would otherwise be booked in silence and never appear, which looks
        // like the app ignored it.
        var nextDue = bill.NextDue(DateTime.Today);
        // Each guarded arm comes before its unguarded twin, so a null nextDue is caught first.
        // Other cadences report the anchor date that was entered.
        FormStatus = cadence switch
        {
            Services.Cadence.Once when nextDue is null =>
                $"{name} added. {bill.AnchorDate:d MMM} has passed, so it will not come up as due.",
            Services.Cadence.Once => $"{name} added — due {bill.AnchorDate:d MMM}.",
            Services.Cadence.Custom when nextDue is null =>
                $"{name} added. Every day picked has passed, so it will not come up as due.",
            Services.Cadence.Custom => $"{name} added — next due {nextDue:d MMM}.",
            _ => $"{name} added — next due {bill.AnchorDate:d MMM}.",
        };
        // Category, cadence, due date and repeat are kept, which makes adding several similar
        // bills quicker.
        NewAmount = NewName = "";
        NewAutoPay = false;
        // This also resets the summary through the CollectionChanged handler.
        CustomDayPicks.Clear();
        Refresh();
    }

    public void Refresh()
    {
        var today = DateTime.Today;
        MonthLabel = Month.ToString("MMMM yyyy");

        // The grid is rebuilt for the month now shown, with today passed so the service can mark
        // it.
        Cells.Clear();
        foreach (var day in Services.BillsCalendar.Month(_db, Scope, Month.Year, Month.Month, today))
            Cells.Add(new CalendarCell { Day = day });

        // One 45-day outlook feeds the upcoming list, the headline figures and the found charges.
        var outlook = Services.BillsCalendar.Next(_db, Scope, 45, today);

        Upcoming.Clear();
        foreach (var item in outlook.Items) Upcoming.Add(new DueRow { Item = item });
        HasUpcoming = Upcoming.Count > 0;

        // Only the first 30 of the 45 days count. With items at 10, 29 and 40 days away, only the
        // first two are summed.
        var dueSoon = outlook.Outgoing.Where(i => i.DaysAway <= 30).Sum(i => i.Amount);
        DueSoonDisplay = dueSoon.ToString("C0");

        // The first Outgoing item is shown as the next bill. When there is none, the display reads
        // "nothing due".
        var next = outlook.Outgoing.FirstOrDefault();
        NextBillDisplay = next == null ? "nothing due" : $"{next.Name} · {next.WhenDisplay}";
        NetDisplay = outlook.Net.ToString("C0");
        Basis = outlook.Basis;

        Found.Clear();
        // Found charges are listed costliest per year first.
        foreach (var c in outlook.Unconfirmed.OrderByDescending(c => c.AnnualCost))
            Found.Add(new FoundRow { Charge = c });
        HasFound = Found.Count > 0;

        Bills.Clear();
        // Muted bills are included so the list can offer Unmute and Delete for them.
        foreach (var b in _db.GetBills(Scope, includeMuted: true)) Bills.Add(b);
        HasBills = Bills.Count > 0;
        // Muted bills are left out of the monthly load, so muting a bill lowers this figure.
        MonthlyLoadDisplay = Bills.Where(b => !b.IsMuted).Sum(b => b.MonthlyCost).ToString("C0");
    }
}
