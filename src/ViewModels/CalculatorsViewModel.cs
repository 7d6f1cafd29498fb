/*
 * Drives the calculators page. It builds form fields and row tables from the selected calculator's
 * form, gathers them back into ScenarioInputs, runs the catalog on every change, and spreads the
 * result over figures, breakdowns, issues, a monthly grid, two line charts and a comparison
 * against a saved baseline. Load sets _loading while it fills the fields so their change callbacks
 * do not recompute a half-filled form, then recomputes once at the end. The books scope and the
 * calculator last opened in each scope are stored as settings. Saved scenarios and suggestions
 * from records are reloaded from the database on scope change, on Refresh and after the scenario
 * commands.
 */
using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services.Calculators;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace CynoVo.ViewModels
{
    /// <summary>
    /// The calculators page. Every figure it shows refreshes as the user types,
    /// and the choices are kept per book because a mortgage interest rate means
    /// nothing on the business books.
    /// </summary>
    public partial class CalculatorsViewModel : ObservableObject
    {
        /// <summary>
        /// Database used for settings, saved scenarios and the suggestions drawn from records.
        /// </summary>
        private readonly Db _db;
        /// <summary>
        /// True only inside Load, so that each field's ReadFrom does not start its own Recompute.
        /// </summary>
        private bool _loading;

        // At most this many lines on one chart.
        private const int MaxSeries = 8;

        // Settings keys: the calculator last opened, and the "personal" / "business" books picker.
        private const string LastOpenKey = "CalculatorKind";
        /// <summary>
        /// Stores the chosen scope. LastOpenKey is suffixed with the scope, so each book remembers
        /// its own calculator.
        /// </summary>
        private const string BooksKey = "CalculatorBooks";
        private static readonly SKColor TextDim = SKColor.Parse("#94A3B8");
        private static readonly SKColor GridLine = SKColor.Parse("#2A3348");
        /// <summary>
        /// Series take colour by index modulo the palette length. Eight entries match MaxSeries, so
        /// no two lines on one chart share a colour.
        /// </summary>
        private static readonly SKColor[] Palette =
        {
            SKColor.Parse("#7C6CFF"), SKColor.Parse("#4CC9F0"), SKColor.Parse("#4ADE80"), SKColor.Parse("#FFB703"),
            SKColor.Parse("#F72585"), SKColor.Parse("#2EC4B6"), SKColor.Parse("#FF9F1C"), SKColor.Parse("#B197FC")
        };

        /// <summary>
        /// The only valid scope values. The constructor falls back to "Personal" for anything else.
        /// </summary>
        public string[] BooksChoices { get; } = { "Personal", "Business" };

        public CalculatorsViewModel(Db db, string? scope = null)
        {
            _db = db;
            // A passed scope is used only if it is one of the choices. Otherwise the stored
            // setting is used, defaulting to "Personal".
            _scope = scope is not null && BooksChoices.Contains(scope) ? scope : _db.GetSetting(BooksKey, "Personal");
            // The stored setting may hold a value outside the list, so it is checked again.
            if (!BooksChoices.Contains(_scope)) _scope = "Personal";

            Calculators = new ObservableCollection<CalculatorChoice>(
                CalculatorCatalog.Definitions.Select(d => new CalculatorChoice(d, GlyphFor(d.Kind))));
            // The key becomes, for example, "CalculatorKind:Business". A new scope with nothing
            // stored opens the mortgage calculator if the catalog has one.
            var remembered = _db.GetSetting(LastOpenKey + ":" + _scope, "mortgage");
            // Setting the backing field instead of Selected skips OnSelectedChanged, which would
            // write the setting and load a second time. If the remembered kind is gone, the first
            // catalog entry is used.
            _selected = Calculators.FirstOrDefault(c => c.Kind == remembered) ?? Calculators[0];

            // The page always opens on the calculator's worked example, not on the last inputs
            // typed.
            Load(_selected, _selected.Definition.Example());
        }

        public ObservableCollection<CalculatorChoice> Calculators { get; }
        public ObservableCollection<CalcGroupViewModel> Groups { get; } = new();
        public ObservableCollection<CalcRowsViewModel> Tables { get; } = new();

        [ObservableProperty] private string _scope;
        [ObservableProperty] private CalculatorChoice _selected;
        [ObservableProperty] private string _question = "";
        [ObservableProperty] private string _headline = "";
        [ObservableProperty] private string _assumptions = "";
        [ObservableProperty] private bool _hasAnswer;
        [ObservableProperty] private bool _hasTables;
        [ObservableProperty] private bool _hasIssues;

        public ObservableCollection<FigureRow> Figures { get; } = new();
        public ObservableCollection<BreakdownCard> Breakdowns { get; } = new();
        public ObservableCollection<IssueRow> Issues { get; } = new();
        public ObservableCollection<TimelineRow> Timeline { get; } = new();
        [ObservableProperty] private bool _hasTimeline;
        [ObservableProperty] private string _timelineNote = "";
        [ObservableProperty] private string _timelineToggle = "Show every month";
        private bool _showAllMonths;
        /// <summary>
        /// The full timeline from the last Recompute, kept so ToggleMonths can rebuild the grid
        /// without running the calculator again.
        /// </summary>
        private IReadOnlyList<CalcMonth> _allMonths = Array.Empty<CalcMonth>();

        [ObservableProperty] private ISeries[] _series = Array.Empty<ISeries>();
        [ObservableProperty] private Axis[] _xAxes = Array.Empty<Axis>();
        [ObservableProperty] private Axis[] _yAxes = Array.Empty<Axis>();
        [ObservableProperty] private ISeries[] _rateSeries = Array.Empty<ISeries>();
        [ObservableProperty] private Axis[] _rateXAxes = Array.Empty<Axis>();
        [ObservableProperty] private Axis[] _rateYAxes = Array.Empty<Axis>();
        [ObservableProperty] private bool _hasChart;
        [ObservableProperty] private bool _hasRateChart;
        [ObservableProperty] private string _rateChartTitle = "";
        public SolidColorPaint LegendPaint { get; } = new(SKColor.Parse("#E2E8F0"));

        public ObservableCollection<ScenarioRow> Scenarios { get; } = new();
        public ObservableCollection<DeltaRow> Deltas { get; } = new();
        [ObservableProperty] private string _scenarioName = "";
        [ObservableProperty] private string _scenarioStatus = "";
        [ObservableProperty] private bool _hasScenarios;
        [ObservableProperty] private bool _hasComparison;
        [ObservableProperty] private string _comparisonTitle = "";

        public ObservableCollection<PrefillRow> PrefillItems { get; } = new();
        [ObservableProperty] private string _prefillNote = "";
        [ObservableProperty] private bool _hasPrefill;

        // ---- loading and reading the form -------------------------------

        private void Load(CalculatorChoice choice, ScenarioInputs inputs)
        {
            // While this is set, every Recompute triggered by filling the fields returns straight
            // away.
            _loading = true;
            Question = choice.Question;
            var form = CalculatorForms.For(choice.Kind);

            Groups.Clear();
            foreach (var group in form.Groups)
            {
                // Each field and table receives Recompute as its change callback, which is how
                // typing refreshes the answer.
                var fields = new ObservableCollection<CalcFieldViewModel>(group.Fields.Select(f =>
                    new CalcFieldViewModel(f, Recompute)));
                foreach (var field in fields) field.ReadFrom(inputs);
                Groups.Add(new CalcGroupViewModel { Title = group.Title, Fields = fields });
            }

            Tables.Clear();
            foreach (var spec in form.Rows)
            {
                var table = new CalcRowsViewModel(spec, Recompute);
                table.ReadFrom(inputs);
                Tables.Add(table);
            }
            HasTables = Tables.Count > 0;
            // Every load goes back to the two-year view of the grid.
            _showAllMonths = false;
            TimelineToggle = "Show every month";
            // Cleared before the final Recompute, otherwise it would be skipped. Scenarios load
            // first because BuildComparison reads Scenarios to find the baseline.
            _loading = false;
            LoadScenarios();
            LoadPrefill();
            Recompute();
        }

        /// <summary>
        /// The reverse of ReadFrom in Load: a fresh inputs object filled from every field, then
        /// every table.
        /// </summary>
        private ScenarioInputs Gather()
        {
            var inputs = new ScenarioInputs();
            foreach (var field in Groups.SelectMany(g => g.Fields)) field.WriteTo(inputs);
            foreach (var table in Tables) table.WriteTo(inputs);
            return inputs;
        }

        // ---- the headline result, timeline and chart ---------------------

        /// <summary>
        /// Recompute everything. Every field and table calls this when it changes,
        /// so it has to be quick.
        /// </summary>
        private void Recompute()
        {
            if (_loading) return;
            // Inputs are read from the form on each run, so the result always matches what is on
            // screen.
            var inputs = Gather();
            var result = CalculatorCatalog.Run(Selected.Kind, inputs);

            Assumptions = result.Assumptions;
            HasAnswer = result.IsValid;
            // When the result is invalid, the headline shows a prompt and the issues list explains
            // what is missing.
            Headline = result.IsValid ? result.Summary.Headline : "Fill in the fields marked below and the answer appears here.";

            Issues.Clear();
            foreach (var issue in result.Issues)
                Issues.Add(new IssueRow(issue.Message, issue.IsBlocker));
            HasIssues = Issues.Count > 0;

            Figures.Clear();
            foreach (var figure in result.Summary.Figures)
                Figures.Add(new FigureRow(figure.Label, figure.Display, figure.Note));

            Breakdowns.Clear();
            foreach (var card in result.Breakdowns)
                Breakdowns.Add(new BreakdownCard
                {
                    Title = card.Title,
                    Note = card.Note,
                    Lines = new ObservableCollection<BreakdownLine>(card.Rows.Select(r =>
                        new BreakdownLine(r.Label, r.Display, r.Note, r.IsSubtotal)))
                });

            // BuildTimeline reads the stored months, so this assignment must come before it.
            _allMonths = result.Timeline;
            BuildTimeline();
            BuildCharts(result);
            // The comparison uses the same gathered inputs as the headline, so both describe the
            // same form state.
            BuildComparison(inputs);
        }

        /// <summary>A 30-year loan produces 360 rows; the grid shows the first two years unless asked for all.</summary>
        private void BuildTimeline()
        {
            Timeline.Clear();
            // Only months with an Index above zero are listed or counted.
            var all = _allMonths.Where(m => m.Index > 0).ToList();
            HasTimeline = all.Count > 0;
            if (!HasTimeline) { TimelineNote = ""; return; }

            // Twenty-four rows is two years. For a 360-month loan the note reads "Showing the
            // first 24 of 360 months."
            var shown = _showAllMonths ? all : all.Take(24).ToList();
            foreach (var m in shown)
                Timeline.Add(new TimelineRow(m.Index.ToString(), m.On.ToString("MMM yyyy"),
                    m.Opening.ToString("C2"), m.In.ToString("C2"), m.Out.ToString("C2"),
                    m.Interest.ToString("C2"), m.Closing.ToString("C2")));
            // When everything fits, the toggled and untoggled views are the same and the note
            // reports all months.
            TimelineNote = shown.Count < all.Count
                ? $"Showing the first {shown.Count} of {all.Count} months."
                : $"All {all.Count} months.";
        }

        [RelayCommand]
        private void ToggleMonths()
        {
            // Only the grid is rebuilt; the stored months from the last Recompute are reused.
            _showAllMonths = !_showAllMonths;
            TimelineToggle = _showAllMonths ? "Show the first two years" : "Show every month";
            BuildTimeline();
        }

        private void BuildCharts(CalcResult result)
        {
            // Money series go to the main chart and every other format goes to the rate chart.
            // Each chart is capped at MaxSeries lines, and any beyond that are dropped.
            var money = result.Series.Where(s => s.Format == FigureFormat.Money).Take(MaxSeries).ToList();
            var rates = result.Series.Where(s => s.Format != FigureFormat.Money).Take(MaxSeries).ToList();
            (Series, XAxes, YAxes) = Build(money, v => v.ToString("C0"));
            // A chart is shown only if some series has at least two points, since one point makes
            // no line.
            HasChart = money.Any(s => s.Points.Count > 1);

            (RateSeries, RateXAxes, RateYAxes) = Build(rates, v => v.ToString("0.#") + "%");
            HasRateChart = rates.Any(s => s.Points.Count > 1);
            // A lone rate series gives the chart its own name; several share the title "Rates".
            RateChartTitle = rates.Count == 1 ? rates[0].Name : "Rates";
        }

        private static (ISeries[], Axis[], Axis[]) Build(IReadOnlyList<CalcSeries> lines, Func<double, string> labeler)
        {
            // No lines gives empty arrays, and the Has flags in BuildCharts are then false.
            if (lines.Count == 0) return (Array.Empty<ISeries>(), Array.Empty<Axis>(), Array.Empty<Axis>());

            // The x-axis labels come from the series with the most points. Shorter series are
            // drawn against the same labels from the left.
            var longest = lines.OrderByDescending(l => l.Points.Count).First();
            var series = lines.Select((line, index) =>
            {
                // The first line is drawn thicker (3 against 1.8). It is filled underneath only
                // when it is the only line, so areas never overlap.
                var colour = Palette[index % Palette.Length];
                return (ISeries)new LineSeries<double>
                {
                    // Point values are cast to double for the chart.
                    Values = line.Points.Select(p => (double)p.Value).ToArray(),
                    Name = line.Name,
                    Stroke = new SolidColorPaint(colour) { StrokeThickness = index == 0 ? 3 : 1.8f },
                    Fill = index == 0 && lines.Count == 1 ? new SolidColorPaint(colour.WithAlpha(34)) : null,
                    GeometrySize = 0, LineSmoothness = 0.35
                };
            }).ToArray();

            // About eight labels along the axis; any more would crowd it.
            var stride = Math.Max(1, longest.Points.Count / 8);
            // With 360 points the stride is 45, so months 0, 45, … 315 are labelled, eight labels
            // in all. Under 16 points the stride is 1 and every point is labelled.
            var labels = longest.Points.Select((p, i) => i % stride == 0 ? p.On.ToString("MMM yy") : "").ToArray();

            // The x axis has no separator lines; the y axis draws grid lines and formats values
            // through the given labeler.
            return (series,
                new[] { new Axis { Labels = labels, LabelsPaint = new SolidColorPaint(TextDim), TextSize = 11, SeparatorsPaint = null! } },
                new[] { new Axis { LabelsPaint = new SolidColorPaint(TextDim), TextSize = 11, Labeler = labeler, SeparatorsPaint = new SolidColorPaint(GridLine) { StrokeThickness = 1 } } });
        }

        // ---- scenarios -----------------------------------------------------

        private void LoadScenarios()
        {
            Scenarios.Clear();
            try
            {
                // Scenarios are stored per scope and per calculator kind, so switching either
                // changes the list.
                foreach (var s in _db.GetScenarios(Scope, Selected.Kind))
                    Scenarios.Add(new ScenarioRow { Scenario = s });
            }
            // A damaged saved value should cost the page its saved scenarios,
            // not the whole calculators tab.
            catch { }
            // If the read failed part way, the flag reflects whatever rows were added before the
            // failure.
            HasScenarios = Scenarios.Count > 0;
        }

        /// <summary>
        /// What changed between the working figures and whichever scenario is marked
        /// as the baseline. Quiet when nothing is marked, because a comparison with
        /// nothing to compare to is just noise.
        /// </summary>
        private void BuildComparison(ScenarioInputs current)
        {
            Deltas.Clear();
            HasComparison = false;

            // The first scenario marked as baseline is the one compared against.
            var baseline = Scenarios.FirstOrDefault(s => s.IsBaseline)?.Scenario;
            if (baseline is null) return;

            ComparisonTitle = "Against \"" + baseline.Name + "\"";
            // The current form is passed as one scenario named "Now", and only the first
            // comparison returned is used.
            var comparison = CalculatorCatalog.Compare(Selected.Kind, baseline.Inputs, new[] { ("Now", current) }).FirstOrDefault();
            if (comparison is null) return;

            foreach (var delta in comparison.Deltas)
            {
                // Money changes are whole currency units with a "+" for rises, for example
                // "+$1,200". Other figures show up to two decimals. Falls take the sign or style
                // the format gives them.
                var change = delta.IsUnchanged ? "no change"
                    : (delta.Scenario.Format == FigureFormat.Money
                        ? (delta.Change > 0 ? "+" : "") + delta.Change.ToString("C0")
                        : (delta.Change > 0 ? "+" : "") + delta.Change.ToString("0.##"));
                Deltas.Add(new DeltaRow(delta.Label, delta.Baseline.Display, delta.Scenario.Display, change, delta.Better));
            }
            HasComparison = Deltas.Count > 0;
        }

        [RelayCommand]
        private void SaveScenario()
        {
            // An empty name gives one built from the calculator name and the current day and time.
            var name = string.IsNullOrWhiteSpace(ScenarioName)
                ? $"{Selected.Name} — {DateTime.Now:d MMM HH:mm}"
                : ScenarioName.Trim();
            try
            {
                _db.SaveScenario(new Scenario
                {
                    Scope = Scope,
                    Kind = Selected.Kind,
                    Name = name,
                    Inputs = Gather(),
                    // The first one saved becomes the yardstick; it can be changed after.
                    IsBaseline = Scenarios.Count == 0
                });
                ScenarioName = "";
                ScenarioStatus = "Saved \"" + name + "\".";
            }
            catch (Exception ex) { ScenarioStatus = "Could not save that: " + ex.Message; }
            // The list reloads even after a failed save. Recompute then runs so a newly saved
            // first scenario becomes the baseline in the comparison.
            LoadScenarios();
            Recompute();
        }

        [RelayCommand]
        private void OpenScenario(ScenarioRow row)
        {
            if (row is null) return;
            // The selected calculator stays the same; only the inputs come from the saved
            // scenario.
            Load(Selected, row.Scenario.Inputs);
            ScenarioStatus = "Opened \"" + row.Name + "\". Changing anything here does not alter the saved copy.";
        }

        [RelayCommand]
        private void MakeBaseline(ScenarioRow row)
        {
            if (row is null) return;
            // The list is reloaded after saving, then Recompute refreshes the comparison against
            // the new flag.
            row.Scenario.IsBaseline = true;
            _db.SaveScenario(row.Scenario);
            LoadScenarios();
            Recompute();
            ScenarioStatus = "\"" + row.Name + "\" is now the baseline.";
        }

        [RelayCommand]
        private void DeleteScenario(ScenarioRow row)
        {
            if (row is null) return;
            // Reloading and recomputing afterwards clears the comparison if the deleted scenario
            // was the baseline.
            _db.DeleteScenario(row.Scenario.Id);
            LoadScenarios();
            Recompute();
            ScenarioStatus = "Deleted \"" + row.Name + "\".";
        }

        // ---- fill from records ---------------------------------------------

        private void LoadPrefill()
        {
            PrefillItems.Clear();
            // Suggestions depend on both the calculator kind and the scope, so they are rebuilt
            // whenever either changes.
            var prefill = ScenarioPrefill.For(_db, Selected.Kind, Scope);
            foreach (var s in prefill.Suggestions)
                PrefillItems.Add(new PrefillRow { Suggestion = s });
            PrefillNote = prefill.Note;
            HasPrefill = PrefillItems.Count > 0;
        }

        /// <summary>
        /// Write the ticked figures into the form and recalculate.
        /// </summary>
        [RelayCommand]
        private void UsePrefill()
        {
            // With nothing ticked the form is left as typed and only the status changes.
            var chosen = PrefillItems.Where(p => p.IsChosen).Select(p => p.Suggestion).ToList();
            if (chosen.Count == 0)
            {
                ScenarioStatus = "Nothing was ticked, so nothing was filled in.";
                return;
            }
            // Suggestions are applied on top of the current form values, so fields that were not
            // ticked keep what the user typed. Load then rebuilds the form from the merged inputs.
            Load(Selected, ScenarioPrefill.Apply(Gather(), chosen));
            ScenarioStatus = $"Filled in {chosen.Count} figure(s) from your records. Check them against a statement.";
        }

        [RelayCommand]
        private void ResetToExample()
        {
            // Throws away the current form and any prefilled figures.
            Load(Selected, Selected.Definition.Example());
            ScenarioStatus = "Back to the worked example.";
        }

        // ---- scope and selection ------------------------------------------

        partial void OnScopeChanged(string value)
        {
            // The form keeps its values across a scope change. Only the stored scope, the scenario
            // list, the suggestions and the derived figures change.
            _db.SetSetting(BooksKey, value);
            LoadScenarios();
            LoadPrefill();
            Recompute();
        }

        partial void OnSelectedChanged(CalculatorChoice value)
        {
            // A null selection leaves the form as it is and does not touch the settings.
            if (value is null) return;
            // The last calculator is remembered under the current scope, so each book reopens on
            // its own choice.
            _db.SetSetting(LastOpenKey + ":" + Scope, value.Kind);
            Load(value, value.Definition.Example());
        }

        /// <summary>Called when the page reappears, so saved scenarios and suggestions from records are current.</summary>
        public void Refresh()
        {
            LoadScenarios();
            LoadPrefill();
            Recompute();
        }

        /// <summary>
        /// Any kind not listed gets the general calculator glyph.
        /// </summary>
        private static string GlyphFor(string kind) => kind switch
        {
            "mortgage" => "🏠",
            "refinance" => "🔁",
            "auto" => "🚗",
            "card" => "💳",
            "debt" => "💸",
            "savings" => "🎯",
            "growth" => "📈",
            "dividends" => "💰",
            "portfolio" => "📊",
            _ => "🧮"
        };
    }
}
