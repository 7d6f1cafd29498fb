/*
 * Edits one saved income record. The constructor copies the record into editable text properties,
 * showing money as "0.00" and the time as blank at midnight, and loads the tag and custom field
 * pickers when the record has an id. Save parses that text back into the record, writes the record
 * and both pickers, registers the source as an employer and retrains the classifier when the
 * document type changed. Delete and MoveToReceipts each ask Confirm first and leave through the
 * goBack callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

public partial class IncomeDetailViewModel : ObservableObject
{
    private readonly Db _db;
    private readonly Action _goBack;
    private readonly Income _income;
    /// <summary>
    /// Captured once at construction so Save can tell whether the user reclassified the document.
    /// </summary>
    private readonly string _originalDocType;

    [ObservableProperty] private string _source = "";
    [ObservableProperty] private string _docType = "";
    [ObservableProperty] private string _dateText = "";
    [ObservableProperty] private string _timeText = "";
    [ObservableProperty] private string _grossText = "";
    [ObservableProperty] private string _netText = "";
    [ObservableProperty] private string _fedText = "";
    [ObservableProperty] private string _stateText = "";
    [ObservableProperty] private string _ssText = "";
    [ObservableProperty] private string _medText = "";
    [ObservableProperty] private string _otherText = "";
    [ObservableProperty] private string _scope = "";
    [ObservableProperty] private string? _imagePath;
    [ObservableProperty] private string _rawText = "";
    [ObservableProperty] private string _statusMessage = "";

    public TagPickerViewModel TagPicker { get; }
    public TagPickerViewModel FieldPicker { get; }
    public List<string> DocTypes { get; }

    public IncomeDetailViewModel(Income income, Db db, Action goBack)
    {
        _income = income;
        _db = db;
        _goBack = goBack;
        _originalDocType = income.DocType;

        DocTypes = _db.GetDocTypes().Select(d => d.Name).ToList();
        // Keeps the record's current type selectable even when the saved list no longer holds it,
        // placed first.
        if (!string.IsNullOrWhiteSpace(income.DocType) && !DocTypes.Contains(income.DocType))
            DocTypes.Insert(0, income.DocType);

        Source = income.Source;
        DocType = income.DocType;
        DateText = income.ReceivedAt.ToString("MM/dd/yyyy");
        // Midnight is treated as "no time entered". Save adds TimeSpan.Zero back for a blank time,
        // so the value round-trips unchanged.
        TimeText = income.ReceivedAt.TimeOfDay == TimeSpan.Zero ? "" : income.ReceivedAt.ToString("h:mm tt");
        GrossText = income.Gross?.ToString("0.00") ?? "";
        NetText = income.Net.ToString("0.00");
        FedText = income.TaxFederal?.ToString("0.00") ?? "";
        StateText = income.TaxState?.ToString("0.00") ?? "";
        SsText = income.TaxSocialSecurity?.ToString("0.00") ?? "";
        MedText = income.TaxMedicare?.ToString("0.00") ?? "";
        OtherText = income.TaxOther?.ToString("0.00") ?? "";
        Scope = income.Scope;
        ImagePath = AppPaths.ResolveImage(income.ImagePath);
        RawText = income.RawText ?? "";

        TagPicker = new TagPickerViewModel(db, "Tags", "Income");
        FieldPicker = new TagPickerViewModel(db, "FieldDefs", "Income");
        // An id of 0 means the record was never stored, so the pickers start empty instead of
        // loading.
        if (income.Id != 0)
        {
            TagPicker.Load(income.Id);
            FieldPicker.Load(income.Id);
        }
    }

    [RelayCommand]
    private void Save()
    {
        _income.Source = string.IsNullOrWhiteSpace(Source) ? "Unknown source" : Source.Trim();
        _income.DocType = DocType;
        // A date that fails to parse keeps the stored date, but a blank or unparsable time resets
        // it to midnight. For example, "13/45/2024" with "3:30 PM" keeps the old day at 15:30.
        // Only TimeOfDay is taken from the parsed time.
        var dateOk = DateTime.TryParse(DateText, out var d);
        var timeOk = DateTime.TryParse(TimeText, out var t);
        _income.ReceivedAt = (dateOk ? d.Date : _income.ReceivedAt.Date)
                           + (timeOk ? t.TimeOfDay : TimeSpan.Zero);
        _income.Gross = ParseMoney(GrossText);
        // Net is not nullable, so blank or unparsable text stores 0.
        _income.Net = ParseMoney(NetText) ?? 0m;
        _income.TaxFederal = ParseMoney(FedText);
        _income.TaxState = ParseMoney(StateText);
        _income.TaxSocialSecurity = ParseMoney(SsText);
        _income.TaxMedicare = ParseMoney(MedText);
        _income.TaxOther = ParseMoney(OtherText);
        _income.Scope = Scope;
        _income.Tags = TagPicker.AppliedSummary;
        // Custom fields are flattened into one "Path: Value" line each, for example "Pay period:
        // Weekly".
        _income.CustomFields = string.Join("\n", FieldPicker.Applied.Select(c => $"{c.Path}: {c.Value}"));
        _db.UpdateIncome(_income);
        TagPicker.Save(_income.Id);
        FieldPicker.Save(_income.Id);
        // A failure here is swallowed, so the record and pickers written above still count as
        // saved.
        try { _db.EnsureEntity(_income.Source, "Employer"); } catch { }
        // Learn from a reclassification so the next statement lands the right way.
        if (_income.DocType != _originalDocType && !string.IsNullOrWhiteSpace(_income.RawText))
            new DocumentClassifier(_db).Learn(_income.RawText, _income.DocType);
        StatusMessage = "Saved.";
    }

    [RelayCommand]
    private void Delete()
    {
        if (!Confirm("Delete this income entry?", "Delete income", warning: true)) return;
        _db.DeleteIncome(_income.Id);
        _goBack();
    }

    /// <summary>
    /// For the case of picking "Income" where the document was a receipt: the user wants to fix the
    /// queue WITHOUT losing the copy, the tags or the custom fields. Save first so every correction
    /// made here is part of what gets moved and of what the scanner learns.
    /// </summary>
    [RelayCommand]
    private void MoveToReceipts()
    {
        // Withholding is only mentioned in the prompt when there is some. The amount is formatted
        // as currency in the current culture.
        var taxNote = _income.TaxTotal > 0m
            ? $"\n\nThe {_income.TaxTotal:C} of withholding will be kept as a note rather than a tax figure — " +
              "a receipt's tax field is sales tax, which is not the same thing."
            : "";
        if (!Confirm("Move this document from Income to Receipts?\n\n" +
                "The image, tags, custom fields and amounts come with it, and the scanner learns from the correction." + taxNote,
                "Change division", warning: false)) return;
        try
        {
            // Runs before the conversion so unsaved edits move with the document. If it throws,
            // the catch shows the message and the view stays open.
            Save();
            var change = DocumentDivision.IncomeToReceipt(_db, _income);
            StatusMessage = change.Message;
            _goBack();
        }
        catch (Exception ex)
        {
            StatusMessage = "Couldn't move it: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Back() => _goBack();

    /// <summary>Asks yes or no before a command acts; the box itself is in IncomeDetailViewModel.Wpf.cs.</summary>
    private partial bool Confirm(string message, string caption, bool warning);

    /// <summary>
    /// Strips "$" and the current culture's group separator before parsing. Under en-US,
    /// "$1,234.50" becomes 1234.50, while blank or unparsable text gives null.
    /// </summary>
    private static decimal? ParseMoney(string s)
        => decimal.TryParse(s.Replace("$", "").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, ""), out var v) ? v : null;
}
