using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Data;
using CynoVo.Services.Export;

namespace CynoVo.ViewModels
{
    /// <summary>
    /// UI-model for the statement builder: one document from whatever the records
    /// hold for the chosen purpose, period and book. The purpose dropdown exists so a
    /// first-time exporter never wonders what goes into a loan application vs a tax
    /// packet — picking the purpose re-tunes the defaults, and every choice stays
    /// editable afterwards. The file that comes out is CSV, Excel, a document you
    /// print to PDF, or a direct PDF.
    /// </summary>
    public partial class ExportStatementViewModel : ObservableObject
    {
        private readonly Db _db;

        /// <summary>One choice per contributing section, with the default already applied;
        /// the checkboxes hang off this list in the view.</summary>
        public ObservableCollection<SectionChoice> Sections { get; } = new();

        /// <summary>Bespoke rows the built-in sections cannot express — the user's own
        /// accounting rules. A row with no label is dropped at build time, so leaving
        /// an empty row behind is harmless.</summary>
        public ObservableCollection<ManualRow> ManualRows { get; } = new();

        /// <summary>Labels for the manual-rows section combo, in document order.</summary>
        public string[] ManualSectionChoices
            => StatementSections.All.Select(StatementSections.Label).ToArray();

        [RelayCommand]
        private void AddManualRow()
            => ManualRows.Add(new ManualRow { SectionLabel = StatementSections.Label("income") });

        [RelayCommand]
        private void RemoveManualRow(ManualRow? row)
        {
            if (row != null) ManualRows.Remove(row);
        }

        public sealed partial class ManualRow : ObservableObject
        {
            [ObservableProperty] private string _sectionLabel = "";
            [ObservableProperty] private string _label = "";
            [ObservableProperty] private string _amountText = "";
        }

        [ObservableProperty] private string _purpose;
        [ObservableProperty] private string _scope;
        [ObservableProperty] private DateTime _start;
        [ObservableProperty] private DateTime _end;
        [ObservableProperty] private string _notes;
        [ObservableProperty] private string _status;

        public string[] Purposes => StatementPurposes.All;
        public string[] Scopes { get; }

        public ExportStatementViewModel(Db db)
        {
            _db = db;
            Scopes = new[] { "Personal", "Business", "Both" };
            _scope = "Personal";
            // This gives the first of the current month. On the 17th, 16 days are subtracted.
            _start = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
            _end = DateTime.Today;
            _notes = "";
            _status = "";
            foreach (var key in StatementSections.All)
                Sections.Add(new SectionChoice(key, StatementSections.Label(key)));

            // The field is set directly so OnPurposeChanged does not fire before Sections is
            // filled. The explicit call then applies the defaults once, which is why it must come
            // after the loop above.
            _purpose = "Personal review";
            ApplyPurposeDefaults();
            ReloadTemplateNames();
        }

        partial void OnPurposeChanged(string value) => ApplyPurposeDefaults();

        /// <summary>Retunes everything an earlier choice left behind: contributing
        /// sections, default period and the suggested book. All of it stays
        /// editable once applied.</summary>
        private void ApplyPurposeDefaults()
        {
            var defaults = StatementPurposes.DefaultSections(Purpose);
            foreach (var section in Sections)
                section.IsOn = defaults.Contains(section.Key);

            Scope = StatementPurposes.DefaultScope(Purpose);

            // Dates differ by purpose. Tax covers the calendar year to date, a loan covers the
            // last three months, and a snapshot covers today only. Anything else gets the month to
            // date.
            var today = DateTime.Today;
            (Start, End) = Purpose switch
            {
                "Tax preparation" => (new DateTime(today.Year, 1, 1), today),
                "Loan application" => (today.AddMonths(-3), today),
                "Net-worth snapshot" => (today, today),
                _ => (new DateTime(today.Year, today.Month, 1), today),
            };
            // This clears any message left by the previous purpose's build or export.
            Status = "";
        }

        private StatementRequest? MakeRequest()
        {
            var sections = Sections.Where(s => s.IsOn).Select(s => s.Key).ToList();
            if (sections.Count == 0 && ManualRows.Count == 0)
            {
                Status = "Pick at least one section, or add a line of your own — an empty statement says nothing.";
                return null;
            }
            if (End < Start)
            {
                Status = "The period ends before it starts — swap the dates.";
                return null;
            }

            // Manual rows: every labelled line needs a plain-number amount.
            var manual = new List<ManualStatementLine>();
            foreach (var row in ManualRows)
            {
                if (string.IsNullOrWhiteSpace(row.Label)) continue;   // committed blank — fine
                // "$" and the culture's group separator are stripped so pasted figures parse. For
                // example, "$1,250.50" becomes 1250.50 in an en-US culture. A leading minus is
                // accepted, so negative lines are allowed.
                if (!decimal.TryParse(row.AmountText.Replace("$", "").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim(), out var amount))
                {
                    Status = $"\"{row.Label}\" needs a plain-number amount.";
                    return null;
                }
                // The combo holds display labels, so the label is mapped back to its key. A label
                // that matches no section falls back to "income".
                var key = StatementSections.All.FirstOrDefault(k => StatementSections.Label(k) == row.SectionLabel)
                          ?? "income";
                manual.Add(new ManualStatementLine(key, row.Label.Trim(), amount));
            }
            // .Date drops any time of day, so the period always covers whole days.
            return new StatementRequest(Purpose, Scope, Start.Date, End.Date, sections, manual, Notes.Trim());
        }

        public StatementDocument? BuildDocument()
        {
            var request = MakeRequest();
            if (request == null) return null;
            var document = StatementBuilder.Build(_db, request);
            // A request can pass every check and still find no data for that book and period.
            if (!document.HasAnything)
            {
                Status = "Nothing matched — the chosen sections are empty for that book and period.";
                return null;
            }
            return document;
        }

        [RelayCommand]
        private void Export(string format)
        {
            var document = BuildDocument();
            if (document == null) return;

            // Enum.Parse is case-sensitive and throws on any other name. The command parameter
            // must be exactly "Csv", "Xlsx", "Html" or "Pdf".
            var fmt = Enum.Parse<Format>(format);
            var (filter, ext) = fmt switch
            {
                Format.Csv => ("CSV — opens in Excel and Google Sheets|*.csv", "csv"),
                Format.Xlsx => ("Excel workbook — also opens in Google Sheets|*.xlsx", "xlsx"),
                Format.Html => ("HTML — formal document, print to PDF from any browser|*.html", "html"),
                _ => ("PDF document|*.pdf", "pdf"),
            };
            var fileName = AskSavePath(filter, $"{Sanitise(document.Title)} {DateTime.Today:yyyy-MM-dd}.{ext}");
            // Null on cancel, which leaves the status untouched.
            if (fileName == null) return;

            try
            {
                switch (fmt)
                {
                    case Format.Csv: StatementWriters.WriteCsv(document, fileName); break;
                    case Format.Xlsx: StatementXlsx.Write(document, fileName); break;
                    case Format.Html: StatementWriters.WriteHtml(document, fileName); break;
                    default: StatementPdf.Write(document, fileName); break;
                }
                // C0 rounds the bottom line to whole currency units in the current culture.
                Status = $"Written: {fileName} — {document.Sections.Count} section" +
                         $"{(document.Sections.Count == 1 ? "" : "s")}, {document.BottomLineLabel.ToLowerInvariant()} " +
                         $"{document.BottomLine:C0}.";
            }
            catch (Exception ex) { Status = "Could not write the file: " + ex.Message; }
        }

        /// <summary>Renders the document to a temporary HTML file and opens it in the
        /// default browser — so the export can be read, printed and saved as a PDF
        /// without writing anything to where the user keeps their records.</summary>
        [RelayCommand]
        private void Preview()
        {
            var document = BuildDocument();
            if (document == null) return;
            try
            {
                // A fresh GUID per preview keeps a second preview from overwriting a file the
                // browser may still have open.
                var path = Path.Combine(Path.GetTempPath(), $"soldeto-statement-{Guid.NewGuid():N}.html");
                StatementWriters.WriteHtml(document, path);
                // On .NET 8 UseShellExecute defaults to false, and an .html path would then be
                // started as an executable. Shell execution hands it to the default browser
                // instead.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                Status = $"Preview opened in your browser — {document.BottomLineLabel.ToLowerInvariant()} {document.BottomLine:C0}. " +
                         "Print ▸ Save as PDF from there gives the paginated copy.";
            }
            catch (Exception ex) { Status = "Could not open the preview: " + ex.Message; }
        }

        /// <summary>Asks where to save; the path picked, or null when cancelled. The box itself is in
        /// ExportStatementViewModel.Wpf.cs.</summary>
        private partial string? AskSavePath(string filter, string fileName);

        private static string Sanitise(string name)
            => new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());

        public sealed partial class SectionChoice : ObservableObject
        {
            [ObservableProperty] private bool _isOn;
            public SectionChoice(string key, string label) { Key = key; Label = label; }
            public string Key { get; }
            public string Label { get; }
        }

        public enum Format { Csv, Xlsx, Html, Pdf }

        // ---- templates ----
        //
        // A template stores the *recipe* — purpose, book, period, sections, hand-typed
        // rows, notes — not a snapshot of the numbers. Loading one re-runs the build, so
        // the same button on a different month gives that month's figures. The stored
        // thing is what to ask, and the answer stays live.

        private const string TemplatesKey = "ExportTemplates";

        public ObservableCollection<string> TemplateNames { get; } = new();

        [ObservableProperty] private string _templateName = "";
        [ObservableProperty] private string? _selectedTemplate;

        private Dictionary<string, StatementRequest> LoadTemplates()
        {
            try
            {
                var json = _db.GetSetting(TemplatesKey, "");
                // An empty setting means no templates yet. Unreadable JSON is treated the same
                // way, so the next save replaces whatever was stored with only the templates held
                // from then on.
                return json.Length == 0
                    ? new Dictionary<string, StatementRequest>()
                    : JsonSerializer.Deserialize<Dictionary<string, StatementRequest>>(json)
                      ?? new Dictionary<string, StatementRequest>();
            }
            catch { return new Dictionary<string, StatementRequest>(); }
        }

        private void SaveTemplates(Dictionary<string, StatementRequest> templates)
        {
            _db.SetSetting(TemplatesKey, JsonSerializer.Serialize(templates));
            ReloadTemplateNames();
        }

        private void ReloadTemplateNames()
        {
            TemplateNames.Clear();
            // Names are sorted without regard to case. The dictionary keys themselves are compared
            // by exact case, so "Loan" and "loan" are separate templates.
            foreach (var name in LoadTemplates().Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                TemplateNames.Add(name);
        }

        [RelayCommand]
        private void SaveTemplate()
        {
            if (string.IsNullOrWhiteSpace(TemplateName))
            {
                Status = "Give the template a name — \"Loan packet\", \"Monthly books\".";
                return;
            }
            var request = MakeRequest();
            if (request == null) return;   // MakeRequest set the reason

            var templates = LoadTemplates();
            // Saving under an existing trimmed name overwrites that template.
            templates[TemplateName.Trim()] = request;
            SaveTemplates(templates);
            Status = $"Template \"{TemplateName.Trim()}\" saved — it stores the recipe and re-runs on whatever the records say next time.";
            // The trimmed name is selected before the box is cleared, so Load and Delete act on
            // the template just saved.
            SelectedTemplate = TemplateName.Trim();
            TemplateName = "";
        }

        [RelayCommand]
        private void LoadTemplate()
        {
            // Templates are re-read from storage each time rather than cached.
            if (SelectedTemplate == null || !LoadTemplates().TryGetValue(SelectedTemplate, out var request))
            {
                Status = "Pick a template to load.";
                return;
            }
            // Purpose goes first because its change handler resets sections, book, dates and
            // status. Every assignment after it restores the template's own values over those
            // defaults.
            Purpose = request.Purpose;
            Scope = request.Scope;       // Purpose already reset it; the template may differ
            Start = request.Start;
            End = request.End;
            Notes = request.Notes;
            // This runs after Purpose for the same reason: any purpose change has already
            // rewritten every IsOn.
            foreach (var section in Sections)
                section.IsOn = request.Sections.Contains(section.Key);
            ManualRows.Clear();
            foreach (var line in request.ManualLines)
                ManualRows.Add(new ManualRow { SectionLabel = StatementSections.Label(line.Section), Label = line.Label, AmountText = line.Amount.ToString("0.##") });
            Status = $"Loaded \"{SelectedTemplate}\". Dates load as saved — nudge them to the period you want.";
        }

        [RelayCommand]
        private void DeleteTemplate()
        {
            if (SelectedTemplate == null) return;
            var templates = LoadTemplates();
            // A name already gone from storage writes nothing and changes no status.
            if (templates.Remove(SelectedTemplate))
            {
                SaveTemplates(templates);
                Status = "Template removed.";
            }
        }
    }
}
