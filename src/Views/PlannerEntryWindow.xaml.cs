/*
 * Adds, edits or deletes one planner block (a category, an amount and a day) within a seven-day
 * week that starts at weekStart. The constructor fills the day and category pickers and, when both
 * a category and a valid day are passed in, looks up a matching entry in that week to edit.
 * Save_Click validates the inputs and then upserts the block; it first deletes the old entry when
 * an edit changes the day or the category.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.Views;

public partial class PlannerEntryWindow : Window
{
    private readonly Db _db;
    private readonly string _scope;
    private readonly DateTime _weekStart;
    private readonly PlannerEntry? _existing;

    public PlannerEntryWindow(Db db, string scope, DateTime weekStart, int day, string? category,
        IEnumerable<string> existingCategories)
    {
        InitializeComponent();
        _db = db;
        _scope = scope;
        _weekStart = weekStart;

        // Item index i is the offset in days from weekStart, so SelectedIndex maps straight back
        // to a date.
        for (var i = 0; i < 7; i++)
            DayBox.Items.Add(weekStart.AddDays(i).ToString("ddd · MMM d"));
        // Outside 0–6, today's offset is clamped into the week; today being 9 days after weekStart
        // selects index 6.
        DayBox.SelectedIndex = day is >= 0 and <= 6 ? day : Math.Clamp((DateTime.Today - weekStart).Days, 0, 6);

        // Case-insensitive Distinct keeps the first spelling seen, and "Income" is left out,
        // matching the check in Save_Click.
        foreach (var c in existingCategories.Concat(Categorizer.Categories)
                     .Where(c => !string.IsNullOrWhiteSpace(c) && c != "Income")
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            CategoryBox.Items.Add(c);
        CategoryBox.Text = category ?? "";

        // If the block we were clicked for already exists, edit it in place.
        if (category is not null && day is >= 0 and <= 6)
        {
            // Matches on category, ignoring case, and on the day offset from weekStart.
            _existing = _db.GetPlannerEntries(scope, weekStart, weekStart.AddDays(7))
                .FirstOrDefault(e => e.Category.Equals(category, StringComparison.OrdinalIgnoreCase)
                                     && (int)(e.Date.Date - weekStart).TotalDays == day);
        }
        if (_existing is not null)
        {
            Heading.Text = "Edit this block";
            // "0.##" drops trailing zeros, so 12.50 shows as "12.5".
            AmountBox.Text = _existing.Amount.ToString("0.##");
            DeleteButton.Visibility = Visibility.Visible;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var cat = CategoryBox.Text.Trim();
        if (cat.Length == 0 || cat.Equals("Income", StringComparison.OrdinalIgnoreCase))
        {
            Fail("Give the block a category — that is the row it lives on.");
            return;
        }
        // "$" and the culture's group separator are stripped first so "$1,250.00" parses as 1250
        // in an en-US culture.
        if (!decimal.TryParse(AmountBox.Text.Replace("$", "").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim(), out var amount)
            || amount <= 0)
        {
            Fail("Enter an amount above zero, like 25 or 12.50.");
            return;
        }
        // No day is selected (index -1), so no date can be built.
        if (DayBox.SelectedIndex < 0)
        {
            Fail("Pick which day the block sits on.");
            return;
        }
        // Moving a block to another day, or renaming its row, is delete-and-add:
        // there is no honest identity for half an edit.
        if (_existing is not null && ((int)(_existing.Date.Date - _weekStart).TotalDays != DayBox.SelectedIndex
                                      || !_existing.Category.Equals(cat, StringComparison.OrdinalIgnoreCase)))
            _db.DeletePlannerEntry(_existing.Id);
        // The new entry carries no Id.
        _db.UpsertPlannerEntry(new PlannerEntry
        {
            Scope = _scope,
            Date = _weekStart.AddDays(DayBox.SelectedIndex),
            Category = cat,
            Amount = amount
        });
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // With nothing loaded, the window still closes with a true result.
        if (_existing is not null) _db.DeletePlannerEntry(_existing.Id);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Shows the message and leaves the window open so the user can correct the input.
    /// </summary>
    private void Fail(string why)
    {
        Error.Text = why;
        Error.Visibility = Visibility.Visible;
    }
}
