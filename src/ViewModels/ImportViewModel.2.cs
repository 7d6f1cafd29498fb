/*
 * Runs the import screen, which turns dropped files and pasted Google Sheets links into filed
 * receipts, income, statements, ledger entries and trades. AddFilesAsync queues ImportJob items,
 * and ProcessQueueAsync takes waiting jobs one at a time through ProcessJobAsync. Pictures and
 * PDFs without a text layer are read with OCR and filed at once by FileDocumentAsync. Tables go to
 * RouteTable, which either opens a review screen or falls back to filing from the text. While a
 * review is open, HasPreview pauses the queue, and _pendingStatement and _awaitingReview hold the
 * file until ConfirmImportAsync or CancelImportAsync closes the review and restarts the queue.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Services.Import;

namespace CynoVo.ViewModels;

public partial class ImportViewModel : ObservableObject
{
    /// <summary>
    /// Value the document-type picker shows for "no hint"; DocTypeHint turns this value, or a
    /// blank, into null.
    /// </summary>
    public const string AutoDetect = "Detect automatically";

    private readonly Db _db;
    private readonly DocumentClassifier _classifier;
    private readonly RecognitionTrainer _trainer;
    /// <summary>
    /// One OCR engine for this view model, used by every scan that ProcessScanAsync runs.
    /// </summary>
    private readonly OcrService _ocr = new();
    /// <summary>
    /// Raised so other screens can refresh: at the end of each queue run, after a confirmed review
    /// and after a division move.
    /// </summary>
    private readonly Action _onSaved;

    /// <summary>
    /// True while a ProcessQueueAsync loop is running. AddFilesAsync starts a loop only when this
    /// is false, so files dropped mid-run are just added to Jobs and picked up by the loop already
    /// running.
    /// </summary>
    private bool _running;

    /// <summary>A file that has been read and analysed but is held until the
    /// person confirms the rows — the user's chance to check and respond.</summary>
    private ImportJob? _awaitingReview;

    /// <summary>The filing started by RouteTable's text-layer fallback, awaited by the caller.</summary>
    private Task? _filing;

    /// <summary>The document-level record for the file under review, so
    /// confirming or cancelling can file or discard the whole card rather than
    /// half of it.</summary>
    private Models.Statement? _pendingStatement;

    /// <summary>
    /// Queue and history together. A job's Icon is also its state: ⏳ waiting, 🔍 reading, 👁 under
    /// review; the other icons are outcomes.
    /// </summary>
    public ObservableCollection<ImportJob> Jobs { get; } = new();

    /// <summary>
    /// Set by the queue and by the sheet import; at the end of a queue run it takes the value of
    /// HasPreview.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasJobs;

    [ObservableProperty]
    private string _statusMessage =
        "Drop receipts, pay stubs, statements or brokerage exports — images, PDF, CSV, Excel or HTML. Or paste a Google Sheets link.";

    /// <summary>A link to a Google sheet, for importing without downloading it first.</summary>
    [ObservableProperty]
    private string _sheetUrl = "";

    /// <summary>What the document is, when the person already knows. Skips the guessing
    /// that decides which review screen a file goes to.</summary>
    [ObservableProperty]
    private string _hintDocType = AutoDetect;

    /// <summary>Who it's from, when the person already knows — overrides the detector and
    /// is remembered against what's on the page.</summary>
    [ObservableProperty]
    private string _hintInstitution = "";

    /// <summary>
    /// Options for HintScope. The scope hint goes onto income, onto statements and onto rows read
    /// for trades, and onto receipts whose merchant has no saved scope.
    /// </summary>
    public string[] ScopeChoices { get; } = { "Personal", "Business" };

    [ObservableProperty]
    private string _hintScope = "Personal";

    public IReadOnlyList<string> DocTypeHints { get; }
    public IReadOnlyList<string> InstitutionHints { get; }
    public ObservableCollection<string> RecentDocs { get; } = new();

    /// <summary>The assisted import for a single online order.</summary>
    public OnlineOrderViewModel OnlineOrder { get; }

    /// <summary>
    /// Computed, so it has no generated change notice of its own; the two handlers below raise it
    /// whenever either hint changes.
    /// </summary>
    public bool HasHints => DocTypeHint != null || InstitutionHint != null;

    /// <summary>
    /// CommunityToolkit calls this partial method after HintDocType changes.
    /// </summary>
    partial void OnHintDocTypeChanged(string value) => OnPropertyChanged(nameof(HasHints));

    partial void OnHintInstitutionChanged(string value) => OnPropertyChanged(nameof(HasHints));

    [RelayCommand]
    private void ClearHints()
    {
        // Both hints go back to "none", so DocTypeHint and InstitutionHint become null; HintScope
        // keeps its value.
        HintDocType = AutoDetect;
        HintInstitution = "";
        StatusMessage = "Hints cleared — everything dropped from here is worked out automatically.";
    }

    // ----- Review screen ------------------------------------------------------

    [ObservableProperty] private bool _hasPreview;
    [ObservableProperty] private bool _isTradePreview;
    [ObservableProperty] private string _previewTitle = "";
    [ObservableProperty] private string _previewFormat = "";
    [ObservableProperty] private string _previewMapping = "";
    [ObservableProperty] private string _previewWarning = "";
    [ObservableProperty] private string _previewSummary = "";
    [ObservableProperty] private string _previewInstitution = "";
    /// <summary>
    /// Filled from HintScope when a review opens and open to change. The value at confirm time goes
    /// onto the statement and onto every row that is written.
    /// </summary>
    [ObservableProperty] private string _previewScope = "Personal";

    /// <summary>
    /// Bank rows for the ledger review; TradeRows holds the trade review. BeginPreview clears both,
    /// and IsTradePreview says which one is in use.
    /// </summary>
    public ObservableCollection<StatementRowViewModel> PreviewRows { get; } = new();
    public ObservableCollection<TradeRowViewModel> TradeRows { get; } = new();
    /// <summary>
    /// Text lines for rows the readers skipped; ShowRejected caps how many appear.
    /// </summary>
    public ObservableCollection<string> PreviewRejected { get; } = new();
    /// <summary>
    /// Filled only for the ledger review; the trade review clears it and offers no account.
    /// </summary>
    public ObservableCollection<AccountChoice> AccountChoices { get; } = new();

    [ObservableProperty] private AccountChoice? _selectedAccount;

    partial void OnPreviewScopeChanged(string value) => UpdatePreviewSummary();

    /// <summary>
    /// The rows were read with the account key that was selected when they were read. The account
    /// actually written is SelectedAccount at confirm time.
    /// </summary>
    partial void OnSelectedAccountChanged(AccountChoice? value) => UpdatePreviewSummary();

    public ImportViewModel(Db db, Action onSaved)
    {
        _db = db;
        _classifier = new DocumentClassifier(db);
        _trainer = new RecognitionTrainer(db);
        _onSaved = onSaved;
        // The online-order import gets its own callback, which refreshes the recent list before
        // passing the notice on to onSaved.
        OnlineOrder = new OnlineOrderViewModel(db, () =>
        {
            RefreshRecent();
            onSaved();
        });
        // AutoDetect comes first, to match HintDocType's starting value. The other strings must
        // match exactly the ones RouteTable, OpenTradePreview and FileDocumentAsync compare
        // against.
        DocTypeHints = new[]
        {
            AutoDetect,
            "Receipt",
            "Pay stub",
            "Bank statement",
            "Brokerage statement",
            "Crypto statement",
        };
        InstitutionHints = InstitutionCatalog.Names;
    }

    public void RefreshRecent()
    {
        // Rebuilt from scratch each time. It holds at most the ten documents GetRecentDocuments
        // returns, each shown as icon, store, amount in currency and purchase time.
        RecentDocs.Clear();
        try
        {
            // The second item of each tuple is not used.
            foreach (var (kind, _, store, amount, purchasedAt) in _db.GetRecentDocuments(10))
            {
                RecentDocs.Add($"{DocumentDivision.Icon(kind)}  {store}  ·  {amount:C}  ·  {purchasedAt:MMM d, h:mm tt}");
            }
        }
        catch { /* table may be empty or schema older than the columns we read */ }
    }

    /// <summary>The hint in effect right now, or <c>null</c> for auto-detect.</summary>
    private string? DocTypeHint => HintDocType == AutoDetect || string.IsNullOrWhiteSpace(HintDocType)
        ? null
        : HintDocType;

    /// <summary>
    /// Trimmed, and a blank or whitespace-only value counts as no hint; "  Some Bank " becomes
    /// "Some Bank".
    /// </summary>
    private string? InstitutionHint => string.IsNullOrWhiteSpace(HintInstitution)
        ? null
        : HintInstitution.Trim();

    /// <summary>
    /// The first filter entry joins every importable pattern, so the dialog opens showing all
    /// supported files. Cancelling the dialog does nothing.
    /// </summary>
    [RelayCommand]
    private async Task PickFilesAsync()
    {
        const string scans = "*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff";
        const string tables = "*.csv;*.tsv;*.txt;*.xlsx;*.xlsm;*.xls;*.htm;*.html";

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose documents, statements or exports",
            Multiselect = true,
            Filter =
                $"Everything importable ({scans};*.pdf;{tables})|{scans};*.pdf;{tables}|" +
                $"Scans and photos ({scans})|{scans}|" +
                "PDF (*.pdf)|*.pdf|" +
                $"Spreadsheets and tables ({tables})|{tables}|" +
                "All files (*.*)|*.*",
        };
        // ShowDialog returns bool?, so a closed or cancelled dialog (false or null) skips the
        // import.
        if (dialog.ShowDialog() == true)
            await AddFilesAsync(dialog.FileNames);
    }

    [RelayCommand]
    private void ClearFinished()
    {
        // ToList takes a copy first, because removing items from an ObservableCollection while
        // enumerating it would throw. Jobs still waiting, reading or under review stay, as does
        // any icon not in this list, such as 🔒.
        foreach (var job in Jobs.Where(j => j.Icon is "✅" or "⚠️" or "❌" or "🚫").ToList())
            Jobs.Remove(job);
        HasJobs = Jobs.Count > 0;
    }

    /// <summary>
    /// Unsupported formats get a finished 🚫 job at once, without being queued. A path that is
    /// already waiting, reading or under review is not added again, while one that finished earlier
    /// can be queued again. The returned task completes only when the queue run it starts has
    /// stopped.
    /// </summary>
    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (!TableExtractor.IsTabular(path) && !TableExtractor.IsImage(path))
            {
                // Say so up front rather than queueing a job that can only fail.
                Jobs.Add(new ImportJob
                {
                    FilePath = path,
                    Icon = "🚫",
                    Status = "Not supported",
                    Detail = $"“{extension}” isn't a format this can read. Images, PDF, CSV, TSV, Excel and HTML are.",
                });
                continue;
            }
            // The `is` pattern binds tighter than &&, so this means the same path AND an icon of
            // ⏳, 🔍 or 👁.
            if (Jobs.Any(j => j.FilePath == path && j.Icon is "⏳" or "🔍" or "👁"))
                continue;
            Jobs.Add(new ImportJob { FilePath = path });
        }
        HasJobs = Jobs.Count > 0;
        // When a loop is already running, the new jobs are left to it and this returns at once.
        if (!_running)
            await ProcessQueueAsync();
    }

    /// <summary>A published Google sheet, brought in over the same door as a file on disk.</summary>
    [RelayCommand]
    private async Task ImportSheetAsync()
    {
        // Whitespace around a pasted link is ignored; an empty link or one that is not a sheets
        // link returns before any job is created.
        var url = SheetUrl.Trim();
        if (url.Length == 0)
        {
            StatusMessage = "Paste the sheet's link first.";
            return;
        }
        if (!GoogleSheets.LooksLikeSheetUrl(url))
        {
            StatusMessage = "That isn't a Google Sheets link — it should start https://docs.google.com/spreadsheets/d/…";
            return;
        }

        // Even when nothing downloads, the work needs to show up somewhere.
        var job = new ImportJob { FilePath = "Google Sheet", Icon = "🔍", Status = "Downloading…" };
        Jobs.Add(job);
        HasJobs = true;
        IsBusy = true;

        try
        {
            StatusMessage = "Asking Google for the sheet…";
            // The download comes before the HasPreview check. A sheet fetched while a review is
            // open is dropped, and the job tells the person to import it again.
            var table = await GoogleSheets.FetchAsync(url);
            if (HasPreview)
            {
                job.Icon = "⚠️";
                job.Status = "Finish the open review first";
                job.Detail = "Confirm or cancel the review that's open, then import this sheet again.";
                StatusMessage = job.Detail;
                return;
            }
            // The text is empty, so RouteTable's text fallback never applies here. A sheet with no
            // usable columns ends as "Couldn't find transactions".
            RouteTable(job, table, text: "");
            // The link is cleared only when routing finished without throwing, so after a failure
            // the link is still there to try again.
            SheetUrl = "";
        }
        catch (Exception ex)
        {
            job.Icon = "❌";
            job.Status = "Failed";
            job.Detail = ex.Message;
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// This does not check _running. AddFilesAsync checks it before calling, and ConfirmImportAsync
    /// and CancelImportAsync call this after a review closes.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        _running = true;
        IsBusy = true;
        try
        {
            while (true)
            {
                // Nothing more is read while a preview is waiting on the person —
                // the next file can't be released until this one is confirmed.
                if (HasPreview)
                    return;
                // The earliest waiting job in Jobs order goes first. A job that ProcessJobAsync
                // puts back to ⏳ is taken again on a later run.
                var next = Jobs.FirstOrDefault(j => j.Icon == "⏳");
                if (next is null)
                    break;
                await ProcessJobAsync(next);
            }
            // This line is reached only when no waiting job is left; the early return for an open
            // review skips the message. Only ✅ and ⚠️ count as filed, so 🔒, ❌ and 🚫 are left out
            // of the count.
            var done = Jobs.Count(j => j.Icon is "✅" or "⚠️");
            StatusMessage = $"Queue finished — {done} item(s) filed. Drop more anytime.";
        }
        finally
        {
            _running = false;
            // When the loop stopped because a review opened, IsBusy stays true.
            IsBusy = HasPreview;
            RefreshRecent();
            // Runs even when the loop stopped for a review, because files routed to the text
            // fallback were already written.
            _onSaved();
        }
    }

    /// <summary>
    /// Any exception from reading, OCR or filing is caught here and marks this job ❌, so the queue
    /// moves on to the next job.
    /// </summary>
    private async Task ProcessJobAsync(ImportJob job)
    {
        try
        {
            job.Icon = "🔍";
            job.Status = "Reading…";
            StatusMessage = $"Reading {job.FileName}…";

            var extension = Path.GetExtension(job.FilePath).ToLowerInvariant();

            // Pictures have no layers to read — straight to the camera route.
            if (TableExtractor.IsImage(job.FilePath))
            {
                await ProcessScanAsync(job);
                return;
            }

            // A PDF with no text layer is a scan in disguise — OCR it instead of
            // filing an empty document.
            if (extension == ".pdf" && !PdfText.HasTextLayer(job.FilePath))
            {
                job.Status = "No text layer — reading with OCR";
                await ProcessScanAsync(job);
                return;
            }

            // Reading runs off the UI thread; the review checks and collection changes after the
            // await run back on the caller's context.
            var table = await Task.Run(() => TableExtractor.Read(job.FilePath));
            // Another review opened while this file was being read; wait for it to close.
            if (HasPreview)
            {
                // Set back to waiting instead of failed. ProcessQueueAsync then sees HasPreview
                // and stops, and the job is read again after the review closes.
                job.Icon = "⏳";
                job.Status = "Waiting for the open review";
                return;
            }
            RouteTable(job, table, table.Text ?? "");
            // RouteTable is synchronous, so it leaves its text-fallback filing in _filing.
            // Awaiting it here keeps the queue from moving on before the document is filed, and
            // sends any exception to the catch below. The field is cleared first so a stale task
            // is never awaited twice.
            if (_filing is { } filing)
            {
                _filing = null;
                await filing;
            }
        }
        catch (Exception ex)
        {
            job.Icon = "❌";
            job.Status = "Failed";
            job.Detail = ex.Message;
        }
    }

    /// <summary>
    /// Decides what a table is and sends it down the right road. Files on disk
    /// and Google sheets both come through here.
    /// </summary>
    private void RouteTable(ImportJob job, TableData table, string text)
    {
        // A document-type hint can keep a file away from the trade review or
        // from the bank-row review.
        var forceBrokerage = DocTypeHint is "Brokerage statement" or "Crypto statement";
        // With the hint "Brokerage statement", a file that has only bank columns skips the ledger
        // review and falls through to the text fallback.
        var forceBank = DocTypeHint == "Bank statement";

        // Trade columns are tested first, so a file that fits both readers opens the trade review
        // unless the hint is "Bank statement".
        var tradeMap = TradeReader.DetectColumns(table);
        if (tradeMap.IsUsable && !forceBank)
        {
            OpenTradePreview(job, table, tradeMap, text);
            return;
        }

        var ledgerMap = StatementReader.DetectColumns(table);
        if (ledgerMap.IsUsable && !forceBrokerage)
        {
            OpenLedgerPreview(job, table, ledgerMap, text);
            return;
        }

        // Nothing tabular found — fall back to the document classifier, which
        // still files receipts and pay stubs from the text layer.
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Only a PDF source is kept as an image; spreadsheet and HTML text is filed without
            // one.
            var storeImage = Path.GetExtension(job.FilePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            // Started but not awaited here; ProcessJobAsync awaits it through _filing.
            _filing = FileDocumentAsync(job, text, storeImage);
            return;
        }

        job.Icon = "⚠️";
        job.Status = "Couldn't find transactions";
        // The message depends on whether the reader found any rows: no rows at all, or rows
        // without recognisable columns, in which case the person is asked to check the header.
        job.Detail = table.Rows.Count == 0
            ? $"Read as {TableExtractor.Describe(table)} but found no rows at all."
            : $"Read {table.Rows.Count} row(s) as {TableExtractor.Describe(table)}, but no columns that look " +
              "like transactions or trades. Check the file has a header row.";
    }

    /// <summary>
    /// OCR path for a picture or a scanned PDF.
    /// </summary>
    private async Task ProcessScanAsync(ImportJob job)
    {
        // The OCR language data is downloaded the first time a picture is scanned.
        if (!TessdataInstaller.IsInstalled)
        {
            try
            {
                // Download progress text is written straight into the job's status line.
                await TessdataInstaller.EnsureInstalledAsync(new Progress<string>(s => job.Status = s));
            }
            catch (Exception ex)
            {
                job.Icon = "⚠️";
                job.Status = "Couldn't set up OCR";
                job.Detail = "Scanning images needs a one-time ~4 MB language download, and it didn't arrive: " +
                    ex.Message + " Check your connection and the OCR Data plug on Settings ▸ Connections, " +
                    "then drop the file again.";
                return;
            }
        }

        // OCR runs on a worker thread; the text it returns is then filed like any text layer.
        var text = await Task.Run(() => _ocr.ExtractText(job.FilePath));
        await FileDocumentAsync(job, text, storeImage: true);
    }

    private async Task FileDocumentAsync(ImportJob job, string text, bool storeImage)
    {
        // The plan may cap how many documents can be kept.
        var (allowed, reason) = Entitlements.CanAddDocument(_db);
        // The blocked job is marked 🔒 and nothing is written. ClearFinished does not remove 🔒
        // jobs.
        if (!allowed)
        {
            job.Icon = "🔒";
            job.Status = "Document limit reached";
            job.Detail = reason;
            return;
        }

        // An explicit hint wins; otherwise ask the classifier.
        var documentType = DocTypeHint ?? _classifier.Classify(text);
        job.Status = $"Detected: {documentType}";
        job.Reason = DocTypeHint is null
            ? "Worked out from the document's wording."
            : $"You told the scanner this batch is {documentType.ToLowerInvariant()}.";

        string? imagePath = null;
        if (storeImage)
        {
            // If saving the image fails, imagePath stays null and the record is filed without it.
            try { imagePath = await Task.Run(() => ImageStore.Save(job.FilePath)); }
            catch { /* the record is still worth filing without a picture */ }
        }

        if (DocumentClassifier.IsStatement(documentType))
        {
            FileStatementDocument(job, text, documentType, imagePath);
            return;
        }

        if (documentType == "Receipt")
        {
            // Order matters here: the parsed values, then learned corrections, then the card link.
            // The store hint comes after both, so it overrides any store name the trainer set.
            var receipt = ReceiptParser.Parse(text);
            receipt.ImagePath = imagePath;
            receipt.CreatedAt = DateTime.Now;

            // Learned corrections first, then the card; a named store hint wins last.
            _trainer.Apply(receipt);
            LinkCard(receipt);

            // A store hint replaces the store name the parser and trainer produced.
            if (InstitutionHint is { } namedStore)
                receipt.Store = namedStore;
            // A merchant's saved scope wins over the scope hint.
            receipt.Scope = _db.GetMerchantScope(receipt.Store) ?? HintScope;
            MerchantCategorizer.Apply(_db, receipt);

            // Check for a likely duplicate before this one is written.
            var duplicate = _db.HasLikelyDuplicate(receipt.Store, receipt.Total, receipt.PurchasedAt);

            _db.InsertReceipt(receipt);

            // Tell the classifier what this receipt looked like.
            _classifier.Learn(text, documentType);

            // A total of zero or less, or the parser's "Unknown store" fallback name, marks the
            // receipt for review.
            var low = receipt.Total <= 0m
                      || receipt.Store == "Unknown store";

            // The receipt is saved in every case. Duplicate beats needs-review in the status: a
            // duplicate with a zero total shows "Saved — possible duplicate".
            job.Icon = duplicate || low ? "⚠️" : "✅";
            job.Status = duplicate ? "Saved — possible duplicate"
                         : low ? "Saved — needs review"
                         : "Saved";
            job.Detail = $"Receipt · {receipt.Store} · {receipt.Total:C} · {receipt.Scope}";
            MarkFiled(job, "Receipt", receipt.Id);
            return;
        }

        // Every type that is neither a statement nor exactly "Receipt" lands here. The type is
        // passed on to the pay-stub parser, which also builds the income record.
        var income = PayStubParser.Parse(text, documentType);
        income.ImagePath = imagePath;
        income.CreatedAt = DateTime.Now;
        // Unlike receipts, income takes the scope hint directly, with no merchant lookup.
        income.Scope = HintScope;
        if (InstitutionHint is { } namedSource)
            income.Source = namedSource;
        _db.InsertIncome(income);

        _classifier.Learn(text, documentType);

        // A net of zero or less, or the "Unknown source" fallback, flags the record; it is saved
        // either way.
        var needsReview = income.Net <= 0m || income.Source == "Unknown source";
        job.Icon = needsReview ? "⚠️" : "✅";
        job.Status = needsReview ? "Saved — needs review" : "Saved";
        job.Detail = $"{documentType} · {income.Source} · net {income.Net:C}";
        MarkFiled(job, "Income", income.Id);
    }

    /// <summary>Statements get a whole record of their own — institution,
    /// account, dates, totals — rather than being mistaken for a receipt.</summary>
    private void FileStatementDocument(ImportJob job, string text, string documentType, string? imagePath)
    {
        // The detection result is kept apart from the parsed statement because its confidence and
        // reason drive both the learning gate and the job's flag.
        var guess = StatementParser.DetectInstitution(text, _db, InstitutionHint);
        var statement = StatementParser.Parse(text, _db, InstitutionHint,
            DocumentClassifier.ToStatementKind(documentType));
        statement.ImagePath = imagePath;
        statement.SourceFile = job.FileName;
        statement.Scope = HintScope;
        statement.CreatedAt = DateTime.Now;
        // The statement is written before the detector learns or the entity is made, so a failure
        // in those later steps still leaves it filed.
        _db.InsertStatement(statement);
        _classifier.Learn(text, documentType);

        // Teach the detector only on a strong read.
        if (guess.Confidence >= 0.9)
            InstitutionDetector.Learn(_db, text, statement.Institution);

        // Make the institution an entity so it can be picked elsewhere too.
        try { _db.EnsureEntity(statement.Institution, "Institution"); }
        catch { }

        // Confidence 0.95 on a known institution gives ✅ and teaches the detector. Confidence 0.75
        // gives ✅ but teaches nothing. Confidence 0.5, or an unknown institution, gives ⚠️.
        var needsReview = !guess.IsKnown || guess.Confidence < 0.6;
        job.Icon = needsReview ? "⚠️" : "✅";
        job.Status = needsReview ? "Saved — check the institution" : "Saved";
        job.Detail = $"{statement.Kind} · {statement.Institution} · {statement.PeriodDisplay}";
        job.Reason = guess.Reason;
        MarkFiled(job, "Statement", statement.Id);
    }

    /// <summary>
    /// Remembers where the file went and builds the menu for moving it.
    /// </summary>
    private static void MarkFiled(ImportJob job, string kind, long id)
    {
        // Records the table and row id that ChangeDivision later hands to DocumentDivision.Move.
        job.FiledKind = kind;
        job.FiledId   = id;
        job.CanChangeDivision = true;

        // Cleared first, so a job moved several times never piles up old options.
        job.MoveOptions.Clear();
        foreach (var otherKind in DocumentDivision.Kinds.Where(k => k != kind))
        {
            job.MoveOptions.Add(new MoveOption(job, otherKind,
                $"{DocumentDivision.Icon(otherKind)} {DocumentDivision.Label(otherKind)}"));
        }
    }

    [RelayCommand]
    private void ChangeDivision(MoveOption option)
    {
        var job = option.Job;
        // Jobs never marked filed cannot be moved.
        if (!job.CanChangeDivision) return;

        try
        {
            // The last argument is passed as null here.
            var change = DocumentDivision.Move(_db, job.FiledKind, job.FiledId, option.Kind, null);

            job.Icon = "✅";
            job.Status = $"Moved to {DocumentDivision.Label(change.NewKind)}";
            job.Detail = change.Message;
            // The job is marked again with the new kind and id, so a later move starts from the
            // record's new home, and the options list now leaves out the new kind.
            MarkFiled(job, change.NewKind, change.NewId);

            RefreshRecent();
            _onSaved();
        }
        catch (Exception ex)
        {
            // On failure only Detail changes; the icon, status and filed record stay as they were.
            job.Detail = $"Couldn't move it: {ex.Message}";
        }
    }

    /// <summary>Match the receipt to a saved card by its last four if one is on file.</summary>
    private void LinkCard(Models.Receipt receipt)
    {
        if (string.IsNullOrWhiteSpace(receipt.CardLast4))
            return;
        try
        {
            // The first saved card with the same last four digits wins. If no card matches, or
            // reading cards throws, CardId is left unset.
            var card = _db.GetCards().FirstOrDefault(c => c.Last4 == receipt.CardLast4);
            if (card != null)
                receipt.CardId = card.Id;
        }
        catch { }
    }

    // ----- Review screen starters --------------------------------------------

    /// <summary>Opens the review for bank-statement rows.</summary>
    private void OpenLedgerPreview(ImportJob job, TableData table, ColumnMap map, string text)
    {
        // Runs before any row is read, so SelectedAccount is back on "assign later" when
        // StatementReader.Read takes its account key.
        ReloadAccountChoices();

        var statement = BeginPreview(job, table, text, "Bank statement");
        IsTradePreview = false;

        // The "assign later" choice gives an empty account key.
        var rows = StatementReader.Read(table, map, AccountKeyFor(SelectedAccount));
        foreach (var row in rows.Rows)
        {
            var view = new StatementRowViewModel(row);
            // Each row tells the summary to recompute when its include box or direction changes.
            // The handler lives as long as the row, and ClosePreview drops the rows.
            view.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(StatementRowViewModel.Include)
                    or nameof(StatementRowViewModel.IsMoneyIn))
                    UpdatePreviewSummary();
            };
            PreviewRows.Add(view);
        }
        ShowRejected(rows.Rejected);

        PreviewMapping = "Direction read from " + map.Describe() + ".";
        var guesses = PreviewRows.Count(r => r.NeedsAttention);
        // An ambiguous convention shows the full guessing warning. Otherwise the count of rows
        // needing attention shows; with none, the warning is empty.
        PreviewWarning = map.Convention == AmountConvention.Ambiguous
            ? "This file doesn't say which way the money went — every amount is positive and there's no " +
              "debit/credit column. Each row below was guessed. Check them, and use “Flip all” if the " +
              "whole file is the wrong way round."
            : guesses > 0
                ? $"{guesses} row(s) weren't clear-cut and are highlighted below."
                : "";

        job.Detail = $"{rows.Rows.Count} transaction(s) from {statement.Institution}, {PreviewFormat}.";
        UpdatePreviewSummary();
        StatusMessage = $"{rows.Rows.Count} transaction(s) ready to review from {job.FileName}.";
    }

    private void OpenTradePreview(ImportJob job, TableData table, TradeMap map, string text)
    {
        // Trades are not tied to an account, so the account picker is emptied.
        AccountChoices.Clear();
        // The document kind starts as crypto only under the crypto hint; the check below can still
        // promote it.
        var kindFallback = DocTypeHint == "Crypto statement" ? "Crypto statement" : "Brokerage statement";
        var statement = BeginPreview(job, table, text, kindFallback);
        IsTradePreview = true;

        // Trades are read with HintScope, while CommitTrades writes PreviewScope, which can differ
        // if the person changes it on the review screen.
        var trades = TradeReader.Read(table, map, HintScope);
        foreach (var trade in trades.Trades)
        {
            var view = new TradeRowViewModel(trade);
            view.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(TradeRowViewModel.Include) or nameof(TradeRowViewModel.IsSell))
                    UpdatePreviewSummary();
            };
            TradeRows.Add(view);
        }
        ShowRejected(trades.Rejected);

        // Promote the document's own type when the rows settle the question.
        if (TradeRows.Count > 0 && TradeRows.All(t => t.AssetClass == "Crypto"))
            statement.Kind = "Crypto statement";

        // For example, "Brokerage statement · read 12 trade(s), skipped 3 non-trade row(s)"; the
        // skipped part appears only when rows were rejected.
        PreviewMapping = $"{statement.Kind} · " +
                         $"read {TradeRows.Count} trade(s)" +
                         (trades.Rejected.Count > 0 ? $", skipped {trades.Rejected.Count} non-trade row(s)" : "");
        var unsure = TradeRows.Count(t => t.NeedsAttention);
        PreviewWarning = unsure > 0
            ? $"{unsure} row(s) didn't clearly say buy or sell and are highlighted below."
            : "";

        job.Detail = $"{trades.Trades.Count} trade(s) from {statement.Institution}, {PreviewFormat}.";
        UpdatePreviewSummary();
        StatusMessage = $"{trades.Trades.Count} trade(s) ready to review from {job.FileName}.";
    }

    /// <summary>Refreshes the accounts offered for filing.</summary>
    private void ReloadAccountChoices()
    {
        AccountChoices.Clear();
        // The entry with a null Id always comes first, so a list that fails to load still has a
        // choice to select.
        AccountChoices.Add(new AccountChoice { Id = null, Display = "(no account — assign later)" });
        try
        {
            // The flag is passed as false here.
            foreach (var account in _db.GetAccounts(false))
            {
                AccountChoices.Add(new AccountChoice
                {
                    Id = account.Id,
                    Display = account.Name + (string.IsNullOrWhiteSpace(account.Institution)
                        ? "" : " · " + account.Institution),
                    Kind = account.Kind,
                });
            }
        }
        catch
        {
            // Without readable accounts only the "assign later" choice is offered.
        }
        // Every reload resets the choice to the "assign later" entry.
        SelectedAccount = AccountChoices[0];
    }

    /// <summary>
    /// Account id 7 becomes "7"; a null choice or a null Id becomes "".
    /// </summary>
    private static string AccountKeyFor(AccountChoice? choice) =>
        choice?.Id is { } id ? id.ToString() : "";

    private Models.Statement BeginPreview(ImportJob job, TableData table, string text, string kindFallback)
    {
        var statement = StatementParser.Parse(text, _db, InstitutionHint, kindFallback);
        statement.SourceFile = job.FileName;
        statement.Scope = HintScope;
        // A sheet arrives with empty text, so its raw text is built from the table instead. This
        // gives FileStatementCard something to teach the institution detector with.
        if (string.IsNullOrWhiteSpace(statement.RawText))
            statement.RawText = StatementReprocessor.Flatten(table, 5000);

        // Both stay set until ClosePreview. Confirm writes the statement; cancel drops it
        // unwritten.
        _pendingStatement = statement;
        _awaitingReview = job;

        PreviewTitle = job.FileName;
        PreviewFormat = TableExtractor.Describe(table);
        PreviewInstitution = statement.Institution;
        PreviewScope = HintScope;
        PreviewRows.Clear();
        TradeRows.Clear();
        PreviewRejected.Clear();

        // The 👁 icon keeps the job out of the queue's pick and out of AddFilesAsync's duplicate
        // check.
        job.Icon = "👁";
        job.Status = "Waiting for your review";
        // From here on ProcessQueueAsync stops at its next check, and ProcessJobAsync puts any
        // other file it has read back to waiting.
        HasPreview = true;
        IsBusy = false;
        return statement;
    }

    private void ShowRejected(IReadOnlyList<RejectedRow> rejected)
    {
        // Shows at most 25 skipped rows. For 30 rejected rows, 25 lines appear and then "…and 5
        // more."
        foreach (var r in rejected.Take(25))
            PreviewRejected.Add($"Row {r.LineNumber}: {r.Reason}");
        if (rejected.Count > 25)
            PreviewRejected.Add($"…and {rejected.Count - 25} more.");
    }

    private void UpdatePreviewSummary()
    {
        if (IsTradePreview)
        {
            var selected = TradeRows.Where(t => t.Include).ToList();
            // Bought and sold are the gross values of the included rows on each side; rows that
            // are not included are left out of both.
            var bought = selected.Where(t => !t.IsSell).Sum(t => t.Trade.GrossValue);
            var sold = selected.Where(t => t.IsSell).Sum(t => t.Trade.GrossValue);
            // Counts distinct symbols among the included trades, so three buys of one symbol count
            // once.
            var symbols = selected.Select(t => t.Symbol).Distinct().Count();
            PreviewSummary = $"{selected.Count} of {TradeRows.Count} selected · {symbols} symbol(s) · " +
                             $"bought {bought:C} · sold {sold:C}";
            return;
        }

        // Only included rows count. Included rows of in 100, out 40 and out 25 give out 65, in 100
        // and net 35.
        var rows = PreviewRows.Where(r => r.Include).ToList();
        // Computed directly from the flag rather than through SignedAmount, so
        // the two can't drift apart if the magnitude and the sign ever disagree.
        var moneyOut = rows.Where(r => !r.IsMoneyIn).Sum(r => r.Magnitude);
        var moneyIn = rows.Where(r => r.IsMoneyIn).Sum(r => r.Magnitude);
        PreviewSummary = $"{rows.Count} of {PreviewRows.Count} selected · out {moneyOut:C} · in {moneyIn:C} · " +
                         $"net {moneyIn - moneyOut:C}";
    }

    [RelayCommand]
    private void FlipAll()
    {
        // Each row's own change handler already recomputes the summary for every flip; the final
        // call covers an empty list.
        if (IsTradePreview)
            foreach (var t in TradeRows) t.IsSell = !t.IsSell;
        else
            foreach (var r in PreviewRows) r.IsMoneyIn = !r.IsMoneyIn;
        UpdatePreviewSummary();
    }

    [RelayCommand]
    private void AllMoneyOut()
    {
        // On the trade review, "money out" means buy, so every trade becomes a buy.
        if (IsTradePreview)
            foreach (var t in TradeRows) t.IsSell = false;
        else
            foreach (var r in PreviewRows) r.IsMoneyIn = false;
        UpdatePreviewSummary();
    }

    [RelayCommand]
    private void AllMoneyIn()
    {
        if (IsTradePreview)
            foreach (var t in TradeRows) t.IsSell = true;
        else
            foreach (var r in PreviewRows) r.IsMoneyIn = true;
        UpdatePreviewSummary();
    }

    [RelayCommand]
    private void ToggleRowDivision(StatementRowViewModel row)
    {
        row.IsMoneyIn = !row.IsMoneyIn;
        UpdatePreviewSummary();
    }

    [RelayCommand]
    private void ToggleTradeSide(TradeRowViewModel row)
    {
        row.IsSell = !row.IsSell;
        UpdatePreviewSummary();
    }

    [RelayCommand]
    private async Task ConfirmImportAsync()
    {
        // Taken before any awaits; ClosePreview clears the field in the finally block.
        var job = _awaitingReview;

        // Check the document cap again before anything is written.
        var (allowed, reason) = Entitlements.CanAddDocument(_db);
        // This return comes before the try, so the finally block does not run. The review stays
        // open and the queue stays paused.
        if (!allowed)
        {
            StatusMessage = reason;
            if (job != null)
            {
                job.Icon   = "🔒";
                job.Status = "Document limit reached";
                job.Detail = reason;
            }
            return;
        }

        try
        {
            // The statement is inserted first so its Id can go into each ledger row's SourceId and
            // each trade's StatementId.
            var statement = FileStatementCard();

            if (IsTradePreview)
                CommitTrades(statement, job);
            else
                await CommitLedgerRowsAsync(statement, job);

            // Writes back the LedgerCount or TradeCount that the commit set on the statement.
            _db.UpdateStatement(statement);
        }
        catch (Exception ex)
        {
            if (job != null)
            {
                job.Icon = "❌";
                job.Status = "Failed";
                job.Detail = ex.Message;
            }
            StatusMessage = "Import failed: " + ex.Message;
        }
        finally
        {
            // The review closes even when committing failed, and the queue then carries on with
            // the next waiting file.
            ClosePreview();
            _onSaved();
            // This restarts the queue that opening the review paused.
            await ProcessQueueAsync();
        }
    }

    /// <summary>
    /// Files the statement itself, with the institution and scope chosen on the
    /// review screen.
    /// </summary>
    private Models.Statement FileStatementCard()
    {
        // A fresh Statement is used only if no pending record exists.
        var statement = _pendingStatement ?? new Models.Statement();
        // A blank institution on the review screen keeps the parsed one instead of clearing it.
        if (!string.IsNullOrWhiteSpace(PreviewInstitution))
            statement.Institution = PreviewInstitution.Trim();
        statement.Scope = PreviewScope;
        statement.CreatedAt = DateTime.Now;

        _db.InsertStatement(statement);

        // Unlike FileStatementDocument, this learns without a confidence check; the institution
        // here is the one on the review screen at confirm time.
        InstitutionDetector.Learn(_db, statement.RawText, statement.Institution);
        try { _db.EnsureEntity(statement.Institution, "Institution"); }
        catch { }

        return statement;
    }

    private async Task CommitLedgerRowsAsync(Models.Statement statement, ImportJob? job)
    {
        var rows = PreviewRows.Where(r => r.Include).ToList();
        // The account selected at confirm time is used for every row; the "assign later" entry
        // gives null.
        var accountId = SelectedAccount?.Id;

        DateTime? earliest = null;
        var imported = 0;
        var duplicates = 0;

        foreach (var viewModel in rows)
        {
            // The amount comes from SignedAmount, and the description also serves as the merchant
            // name.
            var entry = new LedgerEntry
            {
                AccountId = accountId,
                PostedAt = viewModel.Row.PostedAt,
                Amount = viewModel.SignedAmount,
                Description = viewModel.Description,
                Merchant = viewModel.Description,
                Category = viewModel.Row.Category,
                Scope = PreviewScope,
                SourceKind = LedgerSource.Statement,
                SourceId = statement.Id,
                SourceRef = viewModel.Row.SourceRef,
                CreatedAt = DateTime.Now,
            };

            MerchantCategorizer.Apply(_db, entry);

            // The user's own sign choice wins over the categorizer.
            if (viewModel.IsMoneyIn != (viewModel.Row.Amount > 0m))
            {
                // This applies only when the person's direction disagrees with the sign the row
                // was read with. A row read as -20 and switched to money in becomes Income with
                // user confidence 1.0. A row read as 0 and still marked money out keeps the
                // categorizer's kind.
                entry.Kind = viewModel.IsMoneyIn ? MoneyKind.Income : MoneyKind.Spend;
                entry.KindSource = "user";
                entry.KindConfidence = 1.0;
                entry.KindReason = "You set this yourself while importing.";
            }

            // A return value above zero counts as a new row; anything else counts as already in
            // the ledger.
            if (_db.InsertLedgerEntry(entry) > 0)
            {
                imported++;
                // Tracks the earliest posting date among the rows actually inserted, for the
                // reclassification window below.
                if (earliest is null || entry.PostedAt < earliest)
                    earliest = entry.PostedAt;
            }
            else
            {
                duplicates++;
            }
        }

        // Counts only new rows, not duplicates; ConfirmImportAsync saves it with UpdateStatement.
        statement.LedgerCount = imported;

        // Reclassification starts 14 days before the earliest new row and runs on a worker thread.
        // It is skipped when nothing new was inserted.
        if (imported > 0)
        {
            // Reclassify from two weeks before the earliest new row, so new rows
            // can be matched with rows that were filed before them.
            await Task.Run(() => _db.ReclassifyLedger(earliest?.AddDays(-14)));
        }

        if (job != null)
        {
            // ✅ when at least one row was added. When every row was a duplicate, the job ends ⚠️
            // "Nothing new" but is still marked filed under the statement.
            job.Icon = imported > 0 ? "✅" : "⚠️";
            job.Status = imported > 0 ? $"Imported {imported}" : "Nothing new";
            job.Detail = $"{statement.Institution} · " +
                         (duplicates > 0
                             ? $"{imported} added, {duplicates} already in the ledger."
                             : $"{imported} transaction(s) added to the ledger.");
            MarkFiled(job, "Statement", statement.Id);
        }

        StatusMessage = duplicates > 0
            ? $"Imported {imported} transaction(s); skipped {duplicates} already imported."
            : $"Imported {imported} transaction(s), filed under {statement.Institution}.";
    }

    private void CommitTrades(Models.Statement statement, ImportJob? job)
    {
        // Only rows left included are written; each takes PreviewScope, not the scope the row was
        // read with.
        var trades = TradeRows.Where(t => t.Include).ToList();
        var imported = 0;
        var duplicates = 0;

        foreach (var row in trades)
        {
            // The sector is looked up from the symbol, and the notes name the institution and
            // source file for tracing the trade back.
            var trade = new AssetTransaction
            {
                Scope = PreviewScope,
                AssetClass = row.AssetClass,
                Symbol = row.Symbol,
                Name = row.Name,
                Sector = AssetCatalog.SectorFor(row.Symbol),
                Action = row.Action,
                Quantity = row.Trade.Quantity,
                Price = row.Trade.Price,
                Fees = row.Trade.Fees,
                At = row.Trade.At,
                Notes = $"Imported from {statement.Institution} ({statement.SourceFile})",
                StatementId = statement.Id,
                SourceRef = row.Trade.SourceRef,
            };

            // A return value above zero counts as a new trade; any other value counts as already
            // held.
            if (_db.SaveAssetTransaction(trade) > 0) imported++;
            else duplicates++;
        }

        // Saved onto the statement by ConfirmImportAsync's UpdateStatement.
        statement.TradeCount = imported;

        if (job != null)
        {
            job.Icon = imported > 0 ? "✅" : "⚠️";
            job.Status = imported > 0 ? $"Imported {imported}" : "Nothing new";
            job.Detail = $"{statement.Institution} · " +
                         (duplicates > 0
                             ? $"{imported} trade(s) added, {duplicates} already held."
                             : $"{imported} trade(s) added — see {PreviewScope} ▸ Assets.");
            MarkFiled(job, "Statement", statement.Id);
        }

        StatusMessage = duplicates > 0
            ? $"Imported {imported} trade(s); skipped {duplicates} already imported."
            : $"Imported {imported} trade(s) into {PreviewScope} ▸ Assets, filed under {statement.Institution}.";
    }

    [RelayCommand]
    private async Task CancelImportAsync()
    {
        // The job is marked 🚫 so it is not queued again; ClearFinished can then remove it.
        var job = _awaitingReview;
        if (job != null)
        {
            job.Icon = "🚫";
            job.Status = "Skipped";
            job.Detail = "Nothing was imported from this file.";
        }
        // Nothing reaches the database, because the pending statement is inserted only on confirm.
        ClosePreview();
        StatusMessage = "Import cancelled — nothing was written.";
        // Restarts the queue that the review paused.
        await ProcessQueueAsync();
    }

    private void ClosePreview()
    {
        // Clears the review flags and drops the pending job and statement. Title, format, mapping
        // and institution are left as they are; BeginPreview overwrites them when the next review
        // opens.
        HasPreview = false;
        IsTradePreview = false;
        _awaitingReview = null;
        _pendingStatement = null;
        PreviewRows.Clear();
        TradeRows.Clear();
        PreviewRejected.Clear();
        PreviewWarning = "";
        PreviewSummary = "";
    }
}
