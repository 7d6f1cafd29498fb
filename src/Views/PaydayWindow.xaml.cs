/*
 * Lets the user give each income source in a scope a pay cadence and an anchor date, and saves
 * those choices as payday schedules. The constructor builds one Row per source that has a
 * non-blank source name and income in the last 12 months, or that already has a saved schedule,
 * merging names case-insensitively. Save_Click then turns each row's chosen label back into a
 * cadence, upserting a schedule or deleting an existing one when the row is left at "Not set".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Views;

public partial class PaydayWindow : Window
{
    /// <summary>
    /// The first cadence choice and the default label; on save it matches no cadence, so a row
    /// showing it means "no schedule".
    /// </summary>
    private const string NotSet = "Not set";

    public sealed class Row : System.ComponentModel.INotifyPropertyChanged
    {
        private string _cadenceLabel = NotSet;

        /// <summary>
        /// The "Not set" entry comes first, then each cadence's label in PayCadence.All order.
        /// </summary>
        public string[] CadenceChoices { get; } =
            new[] { NotSet }.Concat(PayCadence.All.Select(PayCadence.Label)).ToArray();

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public DateTime? Anchor { get; set; }
        /// <summary>
        /// Zero means the source has no saved schedule, so there is nothing to delete.
        /// </summary>
        public long ExistingId { get; init; }
        public string Source { get; init; } = "";
        public string History { get; init; } = "";

        public string CadenceLabel
        {
            get => _cadenceLabel;
            // NeedsAnchor is computed from CadenceLabel, so both notifications are raised to
            // refresh bindings on it.
            set
            {
                if (_cadenceLabel == value) return;
                _cadenceLabel = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CadenceLabel)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NeedsAnchor)));
            }
        }

        /// <summary>
        /// True only for the labels of the weekly, biweekly and monthly cadence keys.
        /// </summary>
        public bool NeedsAnchor =>
            CadenceLabel == PayCadence.Label("weekly") ||
            CadenceLabel == PayCadence.Label("biweekly") ||
            CadenceLabel == PayCadence.Label("monthly");
    }

    private readonly Db _db;
    private readonly string _scope;
    private readonly List<Row> _rows = new();

    public PaydayWindow(Db db, string scope)
    {
        InitializeComponent();
        _db = db;
        _scope = scope;

        // The upper bound is tomorrow, so pays received today fall inside the window.
        var cutoff = DateTime.Today.AddMonths(-12);
        // Grouping and the dictionary are case-insensitive, so "Acme" and "acme" become one
        // source.
        var byGigger = _db.GetIncomes(cutoff, DateTime.Today.AddDays(1))
            .Where(i => i.Scope == scope && !string.IsNullOrWhiteSpace(i.Source))
            .GroupBy(i => i.Source, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.OrdinalIgnoreCase);

        var schedules = _db.GetPaydaySchedules(scope)
            .ToDictionary(s => s.Source, System.StringComparer.OrdinalIgnoreCase);

        // Union of both key sets, sorted case-insensitively, so a source with a schedule but no
        // recent pays still gets a row.
        foreach (var source in byGigger.Keys.Concat(schedules.Keys)
                     .Distinct(System.StringComparer.OrdinalIgnoreCase)
                     .OrderBy(s => s, System.StringComparer.OrdinalIgnoreCase))
        {
            schedules.TryGetValue(source, out var existing);
            byGigger.TryGetValue(source, out var pays);
            _rows.Add(new Row
            {
                Source = source,
                History = pays != null && pays.Count > 0
                    ? $"{pays.Count} pay{(pays.Count == 1 ? "" : "s")} on record · averages {pays.Average(r => r.Net):C0}"
                    : "no pays on record yet — a schedule here projects nothing until there are",
                CadenceLabel = existing == null ? NotSet : PayCadence.Label(existing.Cadence),
                // A new schedule's anchor defaults to where the money already is —
                // the last pay seen.
                Anchor = existing?.AnchorDate ?? pays?.Max(r => r.ReceivedAt).Date,
                ExistingId = existing?.Id ?? 0
            });
        }

        RowsHost.ItemsSource = _rows;
        EmptyNote.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows)
        {
            // Matches the row's label against each cadence's label; "Not set" matches none and
            // yields null.
            var cadence = PayCadence.All.FirstOrDefault(c => PayCadence.Label(c) == row.CadenceLabel);
            if (cadence == null)
            {
                // A schedule is deleted only when one was loaded for this row.
                if (row.ExistingId != 0) _db.DeletePaydaySchedule(row.ExistingId);
                continue;
            }
            // A row without an anchor date is saved anchored on today.
            _db.UpsertPaydaySchedule(new PaydaySchedule
            {
                Scope = _scope,
                Source = row.Source,
                Cadence = cadence,
                AnchorDate = row.Anchor ?? DateTime.Today
            });
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
