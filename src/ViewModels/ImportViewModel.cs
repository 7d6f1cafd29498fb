using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Services.Import;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

public partial class ImportViewModel : ObservableObject
{
    public const string AutoDetect = "Detect automatically";

    private readonly Db _db;
    private readonly OcrService _ocr;
    private readonly DocumentClassifier _classifier;
    private readonly RecognitionTrainer _trainer;
    private readonly Action _onSaved;
    private bool _running;

    public ObservableCollection<ImportJob> Jobs { get; } = new();

    /// <summary>The ten most recently filed documents, newest first.</summary>
    public ObservableCollection<string> RecentDocs { get; } = new();

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasJobs;
    [ObservableProperty] private string _statusMessage =
        "Drop receipts, pay stubs, statements or brokerage exports — images, PDF, CSV, Excel or HTML. Or paste a Google Sheets link.";

    public const string FiledWithNoRows = "Filed as a document — no transactions read";

    public const string BrokerageTextWhy =
        "it's a brokerage statement, and its trades are printed as text this app can't yet turn into rows — "
        + "trades are read from columns, which only the broker's activity export has. Download that export "
        + "(CSV or Excel) and drop it here: the trades go to Assets, and the deposits, dividends and fees "
        + "to Transactions.";

    /// <summary>A pasted Google Sheets address, read the same way as a file once imported.</summary>
    [ObservableProperty] private string _sheetUrl = "";

    /// <summary>What the document is believed to be — AutoDetect, or one of the hints below.</summary>
    [ObservableProperty] private string _hintDocType = AutoDetect;

    /// <summary>An institution to credit instead of reading it off the paper — indispensable for a cheque, occasionally useful elsewhere.</summary>
    [ObservableProperty] private string _hintInstitution = "";

    [ObservableProperty] private string _hintScope = "Personal";

    public string[] ScopeChoices { get; } = { "Personal", "Business" };
    public IReadOnlyList<string> DocTypeHints { get; }
    public IReadOnlyList<string> InstitutionHints { get; }

    public OnlineOrderViewModel OnlineOrder { get; }

    public bool HasHints => DocTypeHint != null || InstitutionHint != null;

    [RelayCommand]
    private void ClearHints()
    {
        HintDocType = AutoDetect;
        HintInstitution = "";
        StatusMessage = "Hints cleared — everything dropped from here is worked out automatically.";
    }

    /// <summary>
    /// AutoDetect and blank both mean no hint. Only a real choice reaches classification.
    /// </summary>
    private string? DocTypeHint => HintDocType == AutoDetect || string.IsNullOrWhiteSpace(HintDocType) ? null : HintDocType;
    private string? InstitutionHint => string.IsNullOrWhiteSpace(HintInstitution) ? null : HintInstitution.Trim();

    /// <summary>
    /// HasHints is computed, so it is raised by hand whenever either hint changes.
    /// </summary>
    partial void OnHintDocTypeChanged(string value) => OnPropertyChanged(nameof(HasHints));
    partial void OnHintInstitutionChanged(string value) => OnPropertyChanged(nameof(HasHints));

    public ImportViewModel(Db db, Action onSaved, OcrService? ocr = null)
    {
        _db = db;
        _ocr = ocr ?? new OcrService();
        _classifier = new DocumentClassifier(db);
        _trainer = new RecognitionTrainer(db);
        _onSaved = onSaved;
        // Filing an online order refreshes this page's recent list before the caller's own
        // callback runs.
        OnlineOrder = new OnlineOrderViewModel(db, () => { RefreshRecent(); onSaved(); });

        // The strings here are compared word for word in TryOpenPreview, OpenTradePreview and
        // FileDocumentAsync. Renaming one means renaming it there too.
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

    /// <summary>Reloaded after the queue finishes, so a wrong division can be corrected on the spot.</summary>
    public void RefreshRecent()
    {
        // Cleared before the read, so a failed read leaves the list empty rather than out of date.
        RecentDocs.Clear();
        try
        {
            foreach (var (kind, id, title, total, filedAt) in _db.GetRecentDocuments(10))
            {
                // The date format follows the current culture, for example "Mar 9, 4:05 PM".
                RecentDocs.Add($"{DocumentDivision.Icon(kind)}  {title}  ·  {total:C}  ·  {filedAt:MMM d, h:mm tt}");
            }
        }
        catch
        {
            // The queue keeps its own line on screen whatever happens here.
        }
    }

    /// <summary>Walked away? Clear what's already done so the batch you came back to is the only one on screen.</summary>
    [RelayCommand]
    private void ClearFinished()
    {
        // 🔒, ⏳, 🔍 and 👁 jobs stay, so a file that is blocked, waiting or under review isn't lost
        // from view.
        foreach (var job in Jobs.Where(j => j.Icon is "✅" or "⚠️" or "❌" or "🚫").ToList())
        {
            Jobs.Remove(job);
        }

        HasJobs = Jobs.Count > 0;
    }

    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        // A PDF that turns out to be a scan (no text layer) is not read here — that takes
        // OCR, which takes a one-off model download, and a dialog popping up in the middle
        // of a batch would stand the whole queue still. It's picked up when the file is
        // processed, while someone is actually there to see it.
        foreach (var path in paths)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (!TableExtractor.IsTabular(path) && !TableExtractor.IsImage(path))
            {
                Jobs.Add(new ImportJob
                {
                    FilePath = path,
                    Icon = "🚫",
                    Status = "Not supported",
                    Detail = $"“{extension}” isn't a format this can read. Images, PDF, CSV, TSV, Excel and HTML are.",
                });
                continue;
            }

            // Only a path that is still queued, reading or under review is skipped. A file that
            // has already finished can be dropped and read again.
            if (Jobs.Any(j => j.FilePath == path && j.Icon is "⏳" or "🔍" or "👁"))
            {
                continue;
            }

            Jobs.Add(new ImportJob { FilePath = path });
        }

        HasJobs = Jobs.Count > 0;
        // A running loop looks up the next ⏳ job on every pass, so jobs added now are picked up
        // without a second loop. While a review is open, _running is false and the call returns at
        // once on HasPreview.
        if (!_running)
        {
            await ProcessQueueAsync();
        }
    }

    /// <summary>
    /// Google Sheets is not a file — but a sheet the spender *owns* is asked for with a
    /// URL anyone could paste, and once it comes back it is handled as the same kind of
    /// table a downloaded CSV would be.
    /// </summary>
    [RelayCommand]
    private async Task ImportSheetAsync()
    {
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

        if (HasPreview || _running)
        {
            StatusMessage = "There's already an import in progress or waiting for review — finish that one first.";
            return;
        }

        var job = new ImportJob { FilePath = "Google Sheet", Icon = "🔍", Status = "Downloading…" };
        Jobs.Add(job);
        HasJobs = true;
        IsBusy = true;

        try
        {
            StatusMessage = "Asking Google for the sheet…";
            var table = await GoogleSheets.FetchAsync(url);
            // This is routed directly instead of through the queue. Text is empty, so a sheet
            // either opens a review table or ends up as "Couldn't find transactions".
            await RouteTableAsync(job, table, text: "");
            // Cleared only on success, so a failed link stays in the box to be corrected.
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
    /// Works through the queue one document at a time. A statement's rows are checked
    /// once, together, and confirmed together, so the queue stops while they wait for
    /// review and carries on once they are answered.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        _running = true;
        IsBusy = true;

        try
        {
            while (true)
            {
                // Opening a review returns from here without writing the "Queue finished" message.
                // The finally block still runs, and ConfirmImport or CancelImport calls this
                // method again to carry on from the next ⏳ job.
                if (HasPreview)
                {
                    // Already awaiting a decision. Nothing behind it may move until it
                    // has been answered.
                    return;
                }

                var job = Jobs.FirstOrDefault(j => j.Icon == "⏳");
                if (job is null)
                {
                    break;
                }

                await ProcessJobAsync(job);
            }

            var normal = Jobs.Count(j => j.Icon is "✅" or "⚠️");
            // Jobs filed without rows also carry ⚠️, so they are part of "normal" as well. That is
            // why the message says "of them".
            var missed = Jobs.Count(j => j.Status == FiledWithNoRows);
            StatusMessage = $"Queue finished — {normal} item(s) filed."
                + (missed > 0
                    ? $" {missed} of them had no transactions read from them — open them under Statements to see why."
                    : " Drop more anytime.");
        }
        finally
        {
            _running = false;
            // Busy stays on while a review table is open, because the queue is only paused, not
            // finished.
            IsBusy = HasPreview;
            RefreshRecent();
            _onSaved();
        }
    }

    private async Task ProcessJobAsync(ImportJob job)
    {
        try
        {
            job.Icon = "🔍";
            job.Status = "Reading…";
            StatusMessage = $"Reading {job.FileName}…";
            // Reset for every job, so a page note or picture from the previous file can't end up
            // on this one.
            _pendingPageNote = "";
            _pendingImagePath = null;

            var extension = Path.GetExtension(job.FilePath).ToLowerInvariant();

            // A photographed receipt has no text layer at all, every time. It has to
            // be checked first or it reads as an unsupported file — and a photographed
            // bank statement goes through the same rows a spreadsheet of one would.
            if (TableExtractor.IsImage(job.FilePath))
            {
                await ProcessScanAsync(job);
                return;
            }

            // Only a PDF with no text layer is sent to OCR. A PDF with text is read as lines
            // below.
            if (extension == ".pdf" && !PdfText.HasTextLayer(job.FilePath))
            {
                job.Status = "No text layer — reading with OCR";
                await ProcessScanAsync(job);
                return;
            }

            // A PDF statement comes back as its lines; a spreadsheet comes back as a grid.
            var table = await Task.Run(() => TableExtractor.Read(job.FilePath));
            await RouteTableAsync(job, table, table.Text ?? "");
        }
        catch (Exception ex)
        {
            job.Icon = "❌";
            job.Status = "Failed";
            job.Detail = ex.Message;
        }
    }

    /// <summary>
    /// Sends a read table where it belongs — a review table if its columns are
    /// recognised, the wording parser if it has text. Shared by a file and a Google
    /// Sheets download.
    /// </summary>
    private async Task RouteTableAsync(ImportJob job, TableData table, string text)
    {
        if (TryOpenPreview(job, table, text))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(text))
        {
            await FileDocumentAsync(
                job,
                text,
                storeImage: Path.GetExtension(job.FilePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase),
                new TextOrigin(table.Format, table.Detail));
            return;
        }

        job.Icon = "⚠️";
        job.Status = "Couldn't find transactions";
        job.Detail = table.Rows.Count == 0
            ? $"Read as {TableExtractor.Describe(table)} but found no rows at all."
            : $"Read {table.Rows.Count} row(s) as {TableExtractor.Describe(table)}, but no columns that look "
              + $"like transactions or trades. Check the file has a header row.";
    }

    /// <summary>
    /// Opens whichever of the two review tables the rows belong to. A hint that the batch
    /// is a brokerage or crypto statement keeps the rows out of the bank table, and a hint
    /// that it is a bank statement keeps them out of the trade table. Otherwise the shape
    /// of the columns decides: rows that are buys and sells open the trade table, and
    /// anything else with recognisable columns opens the table where each row is given
    /// a direction.
    /// </summary>
    private bool TryOpenPreview(ImportJob job, TableData table, string text)
    {
        var hint = DocTypeHint;
        // These strings must match the entries in DocTypeHints exactly, or the hint is ignored
        // here.
        var insistsOnBroker = hint is "Brokerage statement" or "Crypto statement";
        var insistsOnBank = hint == "Bank statement";
        var tradeMap = TradeReader.DetectColumns(table);

        // Trade columns are tried first. With no hint, a table that fits both readers opens as
        // trades, and the "Bank statement" hint is the only way to send it to the ledger table.
        if (tradeMap.IsUsable && !insistsOnBank)
        {
            OpenTradePreview(job, table, tradeMap, text);
            return true;
        }

        var columns = StatementReader.DetectColumns(table);
        if (columns.IsUsable && !insistsOnBroker)
        {
            OpenLedgerPreview(job, table, columns, text);
            return true;
        }

        return false;
    }

    private string _pendingPageNote = "";

    /// <summary>A photograph of a document, read with OCR.</summary>
    private async Task ProcessScanAsync(ImportJob job)
    {
        var progress = new Progress<string>(s => job.Status = s);

        // The language data is downloaded once, before the first scan is read.
        try
        {
            await _ocr.EnsureReadyAsync(progress);
        }
        catch (Exception ex)
        {
            job.Icon = "⚠️";
            job.Status = "Couldn't set up OCR";
            job.Detail =
                "Scanning images needs a one-time ~4 MB language download, and it didn't arrive: "
                + $"{ex.Message} Check your connection and the OCR Data plug on Settings ▸ Connections, "
                + "then drop the file again.";
            return;
        }

        var scan = await Task.Run(() => _ocr.Extract(job.FilePath, 12, progress));

        // When the scan was cut short, its note is kept for the review warnings and for the
        // no-rows detail.
        _pendingPageNote = scan.TruncationNote ?? "";
        if (_pendingPageNote.Length > 0)
        {
            job.Detail = _pendingPageNote;
        }

        await FileDocumentAsync(
            job,
            scan.Text,
            storeImage: true,
            new TextOrigin("Scan", $"read by OCR from {scan.PagesRead} page(s)"));
    }

    /// <summary>
    /// Classifies and parses a document once its text is known. Shared by the normal
    /// text layer path and the scanned-image path, which is the whole point of OCR.
    /// </summary>
    private async Task FileDocumentAsync(ImportJob job, string text, bool storeImage, TextOrigin origin)
    {
        // Checked before anything is classified or stored, so a refused document leaves no picture
        // and no learning behind.
        var (allowed, reason) = Entitlements.CanAddDocument(_db);
        if (!allowed)
        {
            job.Icon = "🔒";
            job.Status = "Document limit reached";
            job.Detail = reason;
            return;
        }

        // A hint replaces classification entirely, so a wrong hint files every document in the
        // batch as that type.
        var docType = DocTypeHint ?? _classifier.Classify(text);
        job.Status = $"Detected: {docType}";
        job.Reason = DocTypeHint is null
            ? "Worked out from the document's wording."
            : $"You told the scanner this batch is {docType.ToLowerInvariant()}.";

        string? imagePath = null;
        if (storeImage)
        {
            // If the picture can't be saved, the document is filed without it.
            try { imagePath = await Task.Run(() => ImageStore.Save(job.FilePath)); }
            catch { /* the card can exist without the picture */ }
        }

        if (DocumentClassifier.IsStatement(docType))
        {
            var scan = CynoVo.Services.Import.PdfText.ReadText(text, origin.Format, origin.Detail);
            // BeginPreview picks up _pendingImagePath when it builds the statement, so this has to
            // be set before TryOpenPreview. It is cleared straight after if no table opened, so
            // the picture can't attach itself to a later statement.
            _pendingImagePath = imagePath;

            // Trades go through the same review as anything else — a statement wrongly
            // parsed and quietly filed is much harder to find afterwards than one that
            // waits on a table.
            if (TryOpenPreview(job, scan, text))
            {
                return;
            }

            _pendingImagePath = null;
            FileStatementDocument(job, text, docType, imagePath, scan.Scan);
            return;
        }

        if (docType == "Receipt")
        {
            var receipt = ReceiptParser.Parse(text);
            receipt.ImagePath = imagePath;
            receipt.CreatedAt = DateTime.Now;
            _trainer.Apply(receipt);
            LinkCard(receipt);

            // The spender is sitting here: what they type wins over the wording.
            if (InstitutionHint is { } who)
            {
                receipt.Store = who;
            }

            // A scope remembered for this merchant takes priority over the scope chosen on screen.
            receipt.Scope = _db.GetMerchantScope(receipt.Store) ?? HintScope;
            MerchantCategorizer.Apply(_db, receipt);

            // The duplicate check has to run before InsertReceipt, or the receipt would always
            // match itself.
            var duplicate = _db.HasLikelyDuplicate(receipt.Store, receipt.Total, receipt.PurchasedAt);
            _db.InsertReceipt(receipt);
            _classifier.Learn(text, docType);

            var needsReview = receipt.Total <= 0m || receipt.Store == "Unknown store";
            job.Icon = duplicate || needsReview ? "⚠️" : "✅";
            job.Status = duplicate ? "Saved — possible duplicate" : needsReview ? "Saved — needs review" : "Saved";
            job.Detail = $"Receipt · {receipt.Store} · {receipt.Total:C} · {receipt.Scope}";
            MarkFiled(job, "Receipt", receipt.Id);
        }
        else
        {
            var income = PayStubParser.Parse(text, docType);
            income.ImagePath = imagePath;
            income.CreatedAt = DateTime.Now;
            income.Scope = HintScope;

            if (InstitutionHint is { } who)
            {
                income.Source = who;
            }

            _db.InsertIncome(income);
            _classifier.Learn(text, docType);

            var needsReview = income.Net <= 0m || income.Source == "Unknown source";
            job.Icon = needsReview ? "⚠️" : "✅";
            job.Status = needsReview ? "Saved — needs review" : "Saved";
            job.Detail = $"{docType} · {income.Source} · net {income.Net:C}";
            MarkFiled(job, "Income", income.Id);
        }
    }

    /// <summary>
    /// Files a statement that contributed no rows, and says why — a brokerage statement
    /// whose trades are printed as text has a different fix from a statement whose
    /// columns weren't recognised.
    /// </summary>
    private void FileStatementDocument(ImportJob job, string text, string docType, string? imagePath, CynoVo.Services.Import.LinePatternScan? scan = null)
    {
        var institution = StatementParser.DetectInstitution(text, _db, InstitutionHint);
        var statement = StatementParser.Parse(text, _db, InstitutionHint, DocumentClassifier.ToStatementKind(docType));
        statement.ImagePath = imagePath;
        statement.SourceFile = job.FileName;
        statement.Scope = HintScope;
        statement.CreatedAt = DateTime.Now;

        _db.InsertStatement(statement);
        _classifier.Learn(text, docType);
        // Only a near-certain match is learned from, so guesses don't become patterns.
        if (institution.Confidence >= 0.9)
        {
            InstitutionDetector.Learn(_db, text, statement.Institution);
        }

        try { _db.EnsureEntity(statement.Institution, "Institution"); } catch { /* best-effort */ }

        var trades = statement.FeedsAssets;
        var why = trades
            ? BrokerageTextWhy
            : scan?.WhyNoRows() ?? "no columns that look like a date and an amount were found.";

        // Below 0.6, or for an unknown institution, the detail asks the spender to check the name.
        var confident = institution.IsKnown && institution.Confidence >= 0.6;

        var detail = $"{statement.Kind} · {statement.Institution} · {statement.PeriodDisplay}"
                     + $" · Filed as a document; no transactions were read from it, because {why}"
                     + (_pendingPageNote.Length > 0 ? $" {_pendingPageNote}" : "")
                     + (confident ? "" : " Check the institution, too.");

        // Its own Status rather than a "Saved…" sentence, so the queue can count what was
        // filed without rows.
        job.Icon = "⚠️";
        // Compared word for word by ProcessQueueAsync when it counts jobs filed with no rows.
        job.Status = FiledWithNoRows;
        job.Detail = detail;
        job.Reason = institution.Reason;
        MarkFiled(job, "Statement", statement.Id);

        StatusMessage = trades
            ? $"{statement.Institution} was filed as a document — trades can't be read out of a statement's text yet. "
              + "Its activity export (CSV or Excel) imports in full."
            : $"{statement.Institution} was filed as a document — no transactions were read from it. "
              + "Open it under Statements to see why and to try again.";
    }

    private static void MarkFiled(ImportJob job, string kind, long id)
    {
        job.FiledKind = kind;
        job.FiledId = id;
        job.CanChangeDivision = true;
        // Cleared first, so calling this again after a move doesn't add the options twice. The
        // current kind is never offered.
        job.MoveOptions.Clear();
        foreach (var other in DocumentDivision.Kinds.Where(k => k != kind))
        {
            job.MoveOptions.Add(new MoveOption(job, other, $"{DocumentDivision.Icon(other)} {DocumentDivision.Label(other)}"));
        }
    }

    [RelayCommand]
    private void ChangeDivision(MoveOption option)
    {
        var job = option.Job;
        // Only a job that has been through MarkFiled has a FiledKind and FiledId to move.
        if (!job.CanChangeDivision)
        {
            return;
        }

        try
        {
            var change = DocumentDivision.Move(_db, job.FiledKind, job.FiledId, option.Kind);
            job.Icon = "✅";
            job.Status = "Moved to " + DocumentDivision.Label(change.NewKind);
            job.Detail = change.Message;
            MarkFiled(job, change.NewKind, change.NewId);
            RefreshRecent();
            _onSaved();
        }
        catch (Exception ex)
        {
            job.Detail = "Couldn't move it: " + ex.Message;
        }
    }

    private void LinkCard(Receipt receipt)
    {
        if (string.IsNullOrWhiteSpace(receipt.CardLast4))
        {
            return;
        }

        try
        {
            // The first card with the same last four digits wins if more than one matches.
            var card = _db.GetCards()
                          .FirstOrDefault(c => c.Last4 == receipt.CardLast4);
            if (card is not null)
            {
                receipt.CardId = card.Id;
            }
        }
        catch
        {
            // Card matching must never knock a receipt out of the queue.
        }
    }

    // ------------------------------------------------------------------ //
    // Statement review — rows read, corrected and confirmed together
    // ------------------------------------------------------------------ //

    [ObservableProperty] private bool _hasPreview;
    [ObservableProperty] private string _previewTitle = "";
    [ObservableProperty] private string _previewFormat = "";
    [ObservableProperty] private string _previewMapping = "";
    [ObservableProperty] private string _previewWarning = "";
    [ObservableProperty] private string _previewSummary = "";
    [ObservableProperty] private string _previewInstitution = "";
    [ObservableProperty] private string _previewScope = "Personal";
    [ObservableProperty] private string _previewAccountNote = "";
    [ObservableProperty] private AccountChoice? _selectedAccount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsLedgerRows)), NotifyPropertyChangedFor(nameof(ShowsCashHeading)), NotifyPropertyChangedFor(nameof(ConfirmLabel))]
    private bool _hasCashRows;
    public bool ShowsLedgerRows => !IsTradePreview || HasCashRows;

    public bool ShowsCashHeading => IsTradePreview && HasCashRows;

    [ObservableProperty]
    private bool _isTradePreview;
    public string ConfirmLabel => !IsTradePreview
        ? "Import these transactions"
        : HasCashRows
            ? "Import trades into Assets and cash into Transactions"
            : "Import these trades into Assets";
    public ObservableCollection<StatementRowViewModel> PreviewRows { get; } = new();
    public ObservableCollection<TradeRowViewModel> TradeRows { get; } = new();
    public ObservableCollection<string> PreviewRejected { get; } = new();
    public ObservableCollection<AccountChoice> AccountChoices { get; } = new();

    private Statement? _pendingStatement;
    private ImportJob? _awaitingReview;
    private string? _pendingImagePath;
    private Statement? _rereading;

    /// <summary>
    /// Re-runs a statement that was filed without transactions, from the text it was
    /// already given — because the rows are read from what the document SAYS, and the
    /// reading rules have improved since an older one was filed.
    ///
    /// This goes through the same review table a fresh import does, replacing the
    /// filed statement only if the person confirms.
    ///
    /// True if a table opened; false means a message explained why and nothing did.
    /// </summary>
    public bool ReviewStoredStatement(CynoVo.Models.Statement statement)
    {
        if (HasPreview)
        {
            StatusMessage = "There's already an import waiting for review — finish that one first.";
            return false;
        }

        var table = CynoVo.Services.StatementReprocessor.ReadStoredTable(statement);
        if (table is null)
        {
            StatusMessage = statement.Institution
                + " has no stored text to read again. Drop the original file into Scan Doc instead.";
            return false;
        }

        var job = new ImportJob
        {
            FilePath = string.IsNullOrWhiteSpace(statement.SourceFile) ? statement.Institution : statement.SourceFile,
            Icon = "🔍",
            Status = "Reading the filed statement again…",
        };
        Jobs.Add(job);
        HasJobs = true;

        // _rereading has to be set before TryOpenPreview, because BeginPreview reads it to reuse
        // this statement instead of parsing a new one. It is cleared again below if no table
        // opened, so the next import starts fresh.
        _rereading = statement;
        if (TryOpenPreview(job, table, statement.RawText ?? ""))
        {
            StatusMessage = "Re-read " + statement.Institution + "'s stored text — check the rows below before importing.";
            return true;
        }

        _rereading = null;
        job.Icon = "⚠️";
        job.Status = "Still no transactions";
        job.Detail = statement.Institution + " · " + (statement.FeedsAssets
            ? "nothing was read, because " + BrokerageTextWhy
            : table.Scan?.WhyNoRows() ?? "no date and amount columns were found in its stored text.");
        StatusMessage = job.Detail;
        return false;
    }

    private void OpenLedgerPreview(ImportJob job, TableData table, ColumnMap map, string text)
    {
        var statement = BeginPreview(job, table, text, "Bank statement");
        IsTradePreview = false;
        ReloadAccountChoices(statement);

        var read = StatementReader.Read(table, map, CynoVo.Services.Import.StatementAccounts.DedupeKey(statement));
        DateByRows(statement, read.Rows.Select(r => r.PostedAt));
        foreach (var row in read.Rows)
        {
            var preview = new StatementRowViewModel(row);
            preview.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(StatementRowViewModel.Include) or nameof(StatementRowViewModel.IsMoneyIn))
                {
                    UpdatePreviewSummary();
                }
            };
            PreviewRows.Add(preview);
        }

        ShowRejected(read.Rejected);
        PreviewMapping = $"Direction read from {map.Describe()}.";

        var uncertain = PreviewRows.Count(r => r.NeedsAttention);
        var warnings = new List<string>();
        // A re-read with a stored picture is treated as a scan, because its stored text came off
        // an image.
        if (table.Format == "Scan" || _rereading?.ImagePath is not null)
        {
            warnings.Add("These rows were read off a photograph, so the figures are a recognition and not a copy. "
                + "Check the amounts against the page before importing.");
        }

        if (_pendingPageNote.Length > 0)
        {
            warnings.Add(_pendingPageNote);
        }

        if (table.Scan is { YearUnknown: > 0 } unworked)
        {
            warnings.Add($"{unworked.YearUnknown} line(s) are dated like “03/29” with no year and this document "
                + "doesn't say what period it covers, so they were left out rather than guessed at. "
                + "Fill in the statement period on the filed card and use “Read transactions again”.");
        }

        // An ambiguous file gets this warning instead of the row count, since every row in it was
        // guessed.
        if (map.Convention == AmountConvention.Ambiguous)
        {
            warnings.Add("This file doesn't say which way the money went — every amount is positive and there's no "
                         + "debit/credit column. Each row below was guessed. Check them, and use “Flip all” if the whole "
                         + "file is the wrong way round.");
        }
        else if (uncertain > 0)
        {
            warnings.Add($"{uncertain} row(s) weren't clear-cut and are highlighted below.");
        }
        PreviewWarning = string.Join(" ", warnings);

        job.Detail = $"{read.Rows.Count} transaction(s) from {statement.Institution}, {PreviewFormat}.";
        UpdatePreviewSummary();
        StatusMessage = $"{read.Rows.Count} transaction(s) ready to review from {job.FileName}.";
    }

    private void OpenTradePreview(ImportJob job, TableData table, TradeMap map, string text)
    {
        // Cleared because a trade-only review has no account to pick. Choices are loaded only if
        // cash rows turn up.
        AccountChoices.Clear();

        var fallback = DocTypeHint == "Crypto statement"
            ? "Crypto statement"
            : "Brokerage statement";

        var statement = BeginPreview(job, table, text, fallback);
        IsTradePreview = true;

        var read = TradeReader.Read(table, map, HintScope, CynoVo.Services.Import.StatementAccounts.DedupeKey(statement));
        DateByRows(statement, read.Trades.Select(t => t.At).Concat(read.Cash.Select(c => c.PostedAt)));
        foreach (var trade in read.Trades)
        {
            var preview = new TradeRowViewModel(trade);
            preview.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(TradeRowViewModel.Include) or nameof(TradeRowViewModel.IsSell))
                {
                    UpdatePreviewSummary();
                }
            };
            TradeRows.Add(preview);
        }

        // Interest, dividends and wires in the same export are real money movements.
        // They go to Transactions, where they reconcile against the account's balance.
        foreach (var row in read.Cash)
        {
            var cash = new StatementRowViewModel(row);
            cash.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(StatementRowViewModel.Include) or nameof(StatementRowViewModel.IsMoneyIn))
                {
                    UpdatePreviewSummary();
                }
            };
            PreviewRows.Add(cash);
        }

        HasCashRows = PreviewRows.Count > 0;

        ShowRejected(read.Rejected);

        // A statement whose trades are all crypto is filed as a crypto statement.
        if (TradeRows.Count > 0
            && TradeRows.All(t => t.AssetClass == "Crypto"))
        {
            statement.Kind = "Crypto statement";
        }

        if (HasCashRows)
        {
            ReloadAccountChoices(statement);
        }

        PreviewMapping = $"{statement.Kind} · read {TradeRows.Count} trade(s)"
                         + (HasCashRows ? $" and {PreviewRows.Count} cash movement(s)" : "")
                         + (read.Rejected.Count > 0
                             ? $", skipped {read.Rejected.Count} row(s) that are neither"
                             : "");

        var warnings = new List<string>();
        var uncertain = TradeRows.Count(t => t.NeedsAttention);
        if (uncertain > 0)
        {
            warnings.Add($"{uncertain} trade(s) didn't clearly say buy or sell and are highlighted below.");
        }

        var unknownCash = PreviewRows.Count(r => r.NeedsAttention);
        if (unknownCash > 0)
        {
            warnings.Add($"{unknownCash} cash movement(s) didn't say which way the money went and are highlighted.");
        }

        PreviewWarning = string.Join(" ", warnings);

        job.Detail = $"{read.Trades.Count} trade(s)"
                     + (HasCashRows ? $" and {read.Cash.Count} cash movement(s)" : "")
                     + $" from {statement.Institution}, {PreviewFormat}.";
        UpdatePreviewSummary();
        StatusMessage = $"{read.Trades.Count} trade(s)" + (HasCashRows ? $" and {read.Cash.Count} cash movement(s)" : "")
            + $" ready to review from {job.FileName}.";
    }

    /// <summary>
    /// Sets up the review of one table: the statement it will be filed as, the title and
    /// format shown above the rows, and an empty set of rows to fill.
    /// </summary>
    private Statement BeginPreview(ImportJob job, TableData table, string text, string kindFallback)
    {
        // A table without text (an Excel workbook, a Google Sheet) is read as the text it is stored
        // as, so its period and account come from its cells.
        if (string.IsNullOrWhiteSpace(text))
        {
            text = CynoVo.Services.StatementReprocessor.Flatten(table, 5000);
        }

        // A re-read keeps its own source file, scope and picture. Only its missing account digits
        // are looked for again in the stored text.
        var statement = _rereading ?? StatementParser.Parse(text, _db, InstitutionHint, kindFallback);
        if (_rereading is null)
        {
            statement.SourceFile = job.FileName;
            statement.Scope = HintScope;
            statement.ImagePath ??= _pendingImagePath;
        }
        else if (StatementAccounts.Last4Of(statement) is null
                 && StatementParser.ReadAccountLast4(statement.RawText ?? "") is { } relatch)
        {
            statement.AccountLast4 = relatch;
            if (string.IsNullOrWhiteSpace(statement.AccountLabel))
            {
                statement.AccountLabel = "•••• " + relatch;
            }
        }

        // These two fields are what ConfirmImport and CancelImport act on. Only one review can be
        // open at a time.
        _pendingStatement = statement;
        _awaitingReview = job;

        PreviewTitle = job.FileName;
        PreviewFormat = TableExtractor.Describe(table);
        PreviewInstitution = statement.Institution;
        PreviewScope = statement.Scope;
        // Both row sets are emptied whatever kind of review follows, so rows from an earlier
        // review never carry over.
        PreviewRows.Clear();
        TradeRows.Clear();
        PreviewRejected.Clear();
        HasCashRows = false;

        job.Icon = "👁";
        job.Status = "Waiting for your review";
        HasPreview = true;
        IsBusy = false;
        return statement;
    }

    /// <summary>
    /// Where the text names no period, the statement covers its first to its last row, and is
    /// dated by the last.
    /// </summary>
    private static void DateByRows(Statement statement, IEnumerable<DateTime> dates)
    {
        var sorted = dates.Order().ToList();
        if (statement.PeriodStart is not null || statement.PeriodEnd is not null || sorted.Count == 0)
        {
            return;
        }

        statement.PeriodStart = sorted[0];
        statement.PeriodEnd = sorted[^1];
        statement.StatementDate = sorted[^1];
    }

    private void ShowRejected(IReadOnlyList<CynoVo.Services.Import.RejectedRow> rejected)
    {
        // At most 25 reasons are listed. For example, 40 rejects show 25 lines and then "…and 15
        // more."
        foreach (var reject in rejected.Take(25))
        {
            PreviewRejected.Add($"Row {reject.LineNumber}: {reject.Reason}");
        }

        if (rejected.Count > 25)
        {
            PreviewRejected.Add($"…and {rejected.Count - 25} more.");
        }
    }

    private void ReloadAccountChoices(Statement statement)
    {
        List<Account> accounts;
        try
        {
            accounts = _db.GetAccounts(false);
        }
        catch
        {
            accounts = new List<Account>();
        }

        var suggestion = StatementAccounts.Suggest(statement, accounts);
        AccountChoices.Clear();
        foreach (var choice in AccountChoice.For(accounts, suggestion.Draft, "(no account — assign later)"))
        {
            AccountChoices.Add(choice);
        }

        SelectedAccount = AccountChoice.Pick(AccountChoices, suggestion);
        PreviewAccountNote = suggestion.Note;
    }

    partial void OnIsTradePreviewChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowsLedgerRows));
        OnPropertyChanged(nameof(ShowsCashHeading));
        OnPropertyChanged(nameof(ConfirmLabel));
    }
    partial void OnPreviewScopeChanged(string value) => UpdatePreviewSummary();
    partial void OnSelectedAccountChanged(AccountChoice? value) => UpdatePreviewSummary();

    private void UpdatePreviewSummary()
    {
        if (IsTradePreview)
        {
            var included = TradeRows.Where(t => t.Include).ToList();
            var bought = included.Where(t => !t.IsSell).Sum(t => t.Trade.GrossValue);
            var sold = included.Where(t => t.IsSell).Sum(t => t.Trade.GrossValue);
            var symbols = included.Select(t => t.Symbol).Distinct().Count();
            PreviewSummary = $"{included.Count} of {TradeRows.Count} selected · {symbols} symbol(s) · " +
                             $"bought {bought:C} · sold {sold:C}";

            if (HasCashRows)
            {
                var cash = PreviewRows.Where(r => r.Include).ToList();
                PreviewSummary += $"  ·  cash: {cash.Count} of {PreviewRows.Count} · "
                    + $"in {cash.Where(r => r.IsMoneyIn).Sum(r => r.Magnitude):C} · "
                    + $"out {cash.Where(r => !r.IsMoneyIn).Sum(r => r.Magnitude):C}";
            }

            return;
        }

        var selected = PreviewRows.Where(r => r.Include).ToList();
        var debits = selected.Where(r => !r.IsMoneyIn).Sum(r => r.Magnitude);
        var credits = selected.Where(r => r.IsMoneyIn).Sum(r => r.Magnitude);
        // For example, 1,200.00 in and 450.00 out shows net 750.00. A negative net means more went
        // out than came in.
        PreviewSummary = $"{selected.Count} of {PreviewRows.Count} selected · out {debits:C} · " +
                         $"in {credits:C} · net {credits - debits:C}";
    }

    [RelayCommand] private void FlipAll()
    {
        if (IsTradePreview)
        {
            // Rows that move no money keep their side, so flipping never turns them into a buy or
            // a sell.
            foreach (var t in TradeRows.Where(t => t.MovesMoney))
            {
                t.IsSell = !t.IsSell;
            }
        }
        else
        {
            foreach (var r in PreviewRows)
            {
                r.IsMoneyIn = !r.IsMoneyIn;
            }
        }

        UpdatePreviewSummary();
    }

    // One click instead of a hundred — a statement's rows are all payments almost always.
    [RelayCommand] private void AllMoneyOut()
    {
        if (IsTradePreview)
        {
            foreach (var t in TradeRows.Where(t => t.MovesMoney))
            {
                t.IsSell = false;
            }
        }
        else
        {
            foreach (var r in PreviewRows)
            {
                r.IsMoneyIn = false;
            }
        }

        UpdatePreviewSummary();
    }

    [RelayCommand] private void AllMoneyIn()
    {
        if (IsTradePreview)
        {
            foreach (var t in TradeRows.Where(t => t.MovesMoney))
            {
                t.IsSell = true;
            }
        }
        else
        {
            foreach (var r in PreviewRows)
            {
                r.IsMoneyIn = true;
            }
        }

        UpdatePreviewSummary();
    }

    // Flips just that one row.
    [RelayCommand] private void ToggleRowDivision(StatementRowViewModel row)
    {
        row.IsMoneyIn = !row.IsMoneyIn;
        UpdatePreviewSummary();
    }

    [RelayCommand] private void ToggleTradeSide(TradeRowViewModel row)
    {
        // A row that moves no money can't be turned into a buy or a sell one at a time either.
        if (!row.MovesMoney)
        {
            return;
        }

        row.IsSell = !row.IsSell;
        UpdatePreviewSummary();
    }

    [RelayCommand]
    private async Task ConfirmImportAsync()
    {
        var job = _awaitingReview;

        // A re-read replaces a statement that is already filed, so only a new document is checked
        // against the limit.
        var (allowed, reason) = _rereading is null ? Entitlements.CanAddDocument(_db) : (true, "");
        if (!allowed)
        {
            StatusMessage = reason;
            if (job is not null)
            {
                job.Icon = "🔒";
                job.Status = "Document limit reached";
                job.Detail = reason;
            }
            return;
        }

        try
        {
            // The card is written before any rows, so statement.Id exists for the rows' SourceId
            // and StatementId.
            var statement = FileStatementCard();

            if (IsTradePreview)
            {
                await CommitTradesAsync(statement, job);
            }
            else
            {
                await CommitLedgerRowsAsync(statement, job);
            }

            // Written again after the commit, so the LedgerCount and TradeCount set while
            // committing are stored.
            _db.UpdateStatement(statement);
        }
        catch (Exception ex)
        {
            if (job is not null)
            {
                job.Icon = "❌";
                job.Status = "Failed";
                job.Detail = ex.Message;
            }

            StatusMessage = "Import failed: " + ex.Message;
        }
        finally
        {
            // ClosePreview runs whether the commit worked or failed, so a failed import never
            // leaves the queue stuck behind an open review.
            ClosePreview();
            _onSaved();

            // Whatever else was in this batch waited while this was reviewed.
            await ProcessQueueAsync();
        }
    }

    private Statement FileStatementCard()
    {
        var statement = _pendingStatement ?? new Statement();

        if (!string.IsNullOrWhiteSpace(PreviewInstitution))
        {
            statement.Institution = PreviewInstitution.Trim();
        }

        statement.Scope = PreviewScope;

        // An Id above zero means the statement came from ReviewStoredStatement and is already in
        // the database.
        if (statement.Id > 0)
        {
            // Re-running a filed document replaces it — otherwise it would be filed twice.
            _db.UpdateStatement(statement);
        }
        else
        {
            statement.CreatedAt = DateTime.Now;
            _db.InsertStatement(statement);
        }

        InstitutionDetector.Learn(_db, statement.RawText, statement.Institution);

        try { _db.EnsureEntity(statement.Institution, "Institution"); } catch { /* best-effort */ }
        return statement;
    }

    private async Task CommitLedgerRowsAsync(Statement statement, ImportJob? job)
    {
        var outcome = await WriteLedgerRowsAsync(statement);

        if (job is not null)
        {
            // Nothing new still files the statement, and the job shows ⚠️ so it stands out.
            job.Icon = outcome.Imported > 0 ? "✅" : "⚠️";
            job.Status = outcome.Imported > 0 ? $"Imported {outcome.Imported}" : "Nothing new";
            job.Detail = $"{statement.Institution} · {outcome.Sentence("transaction(s)")}";
            MarkFiled(job, "Statement", statement.Id);
        }

        StatusMessage = outcome.Imported > 0 && outcome.Duplicates == 0
            ? $"Imported {outcome.Imported} transaction(s) {outcome.Where}, filed under {statement.Institution}."
            : $"{statement.Institution}: {outcome.Sentence()}";
    }

    /// <summary>What one batch of ledger rows came to, so every place that writes them says it the same way.</summary>
    private sealed record LedgerOutcome(int Picked, int Imported, int Duplicates, string Where)
    {
        public string Sentence(string noun = "transaction(s)")
        {
            // For example, Picked 5, Imported 3 and Duplicates 2 gives "3 transaction(s) added to
            // …; 2 were already in the ledger."
            var already = Duplicates == 1 ? "1 was already in the ledger" : $"{Duplicates} were already in the ledger";

            return Picked == 0
                ? "no rows were ticked, so nothing was imported."
                : Imported == 0
                    ? $"nothing new — {(Duplicates == 1 ? "it was" : $"all {Duplicates} were")} already in the ledger."
                    : $"{Imported} {noun} added {Where}" + (Duplicates > 0 ? "; " + already + "." : ".");
        }
    }

    /// <summary>Where a batch's rows went, said the same way everywhere.</summary>
    private static string WhereRowsWent(string accountName, bool made)
        => accountName.Length == 0
            ? "with no account — set one on the statement's page"
            : "to " + accountName + (made ? ", a new account made from this statement" : "");

    private async Task<LedgerOutcome> WriteLedgerRowsAsync(Statement statement)
    {
        var picked = PreviewRows.Where(r => r.Include).ToList();

        // Rows already in the ledger, under their current or their former reference, are
        // not written again — and an account is only resolved if something new remains.
        var known = _db.ExistingSourceRefs(picked.SelectMany(r => new[] { r.Row.SourceRef, r.Row.LegacyRef ?? "" }));
        // A row is kept only if neither its SourceRef nor its LegacyRef is already stored. A row
        // with no LegacyRef is judged on SourceRef alone.
        var fresh = picked
            .Where(r => !known.Contains(r.Row.SourceRef) && (r.Row.LegacyRef is not { } legacy || !known.Contains(legacy)))
            .ToList();

        // No account is resolved, or made, unless at least one row is actually written.
        var (accountId, accountName, made) = fresh.Count == 0
            ? ((long?)null, "", false)
            : SelectedAccount is { } picked_account
                ? picked_account.Resolve(_db, PreviewScope)
                : ((long?)null, "", false);

        var entries = new List<LedgerEntry>(fresh.Count);
        foreach (var row in fresh)
        {
            var entry = new LedgerEntry
            {
                AccountId = accountId,
                PostedAt = row.Row.PostedAt,
                Amount = row.SignedAmount,
                Description = row.Description,
                Merchant = row.Description,
                Category = row.Row.Category,
                Scope = PreviewScope,
                SourceKind = LedgerSource.Statement,
                SourceId = statement.Id,
                SourceRef = row.Row.SourceRef,
                CreatedAt = DateTime.Now,
            };
            MerchantCategorizer.Apply(_db, entry);

            // A row whose direction was changed in the review keeps that direction,
            // recorded as the spender's rather than inferred.
            if (row.IsMoneyIn != row.Row.Amount > 0m)
            {
                entry.Kind = row.IsMoneyIn ? MoneyKind.Income : MoneyKind.Expense;
                entry.KindSource = "user";
                entry.KindConfidence = 1d;
                entry.KindReason = "You set this yourself while importing.";
            }

            entries.Add(entry);
        }

        var imported = _db.InsertLedgerEntries(entries);
        // This counts both the rows filtered out above as already known and any rows the insert
        // itself did not write. For example, 10 ticked and 7 written gives 3 duplicates.
        var duplicates = picked.Count - imported;

        // Reclassification is bounded to what this file plausibly touched.
        var earliest = entries.Where(e => e.Id > 0).Min(e => (DateTime?)e.PostedAt);

        // Added to, not replaced, so a re-read keeps the count from rows imported earlier.
        statement.LedgerCount += imported;
        if (imported > 0)
        {
            await Task.Run(() => _db.ReclassifyLedger(earliest?.AddDays(-14), null));
        }

        return new LedgerOutcome(picked.Count, imported, duplicates, WhereRowsWent(accountName, made));
    }

    private async Task CommitTradesAsync(Statement statement, ImportJob? job)
    {
        var picked = TradeRows.Where(t => t.Include).ToList();

        var imported = 0;
        var duplicates = 0;
        var corrected = 0;
        foreach (var row in picked)
        {
            var t = row.Trade;
            var st = new AssetTransaction
            {
                Scope = PreviewScope,
                AssetClass = row.AssetClass,
                Symbol = row.Symbol,
                Name = row.Name,
                Sector = AssetCatalog.SectorFor(row.Symbol),
                Action = row.Action,
                Quantity = t.Quantity,
                Price = t.Price,
                Fees = t.Fees,
                At = t.At,
                Notes = $"Imported from {statement.Institution} ({statement.SourceFile})",
                StatementId = statement.Id,
                SourceRef = t.SourceRef,
            };

            // A result above zero means a new row was saved. Anything else is treated as already
            // present.
            if (_db.SaveAssetTransaction(st) > 0)
            {
                imported++;
            }
            else if (!row.MovesMoney && _db.CorrectShareRow(t.SourceRef, row.Action, t.Quantity))
            {
                // A row saved before as a purchase at $0 that is really a split or shares
                // received is put right rather than skipped.
                corrected++;
            }
            else
            {
                duplicates++;
            }
        }

        // Holds only this run's new trades. Corrected and duplicate rows are not counted.
        statement.TradeCount = imported;

        var correctedSentence = corrected > 0
            ? $" {corrected} saved before as purchase(s) at $0 "
            + $"put right as splits or shares received."
            : "";

        LedgerOutcome? outcome = null;
        if (HasCashRows)
        {
            outcome = await WriteLedgerRowsAsync(statement);
        }

        // Dividends, interest, credits and wires read from the same export land
        // in Transactions, where they reconcile against the account's balance.
        var cashDetail = outcome is null ? "" : " Cash: " + outcome.Sentence("cash movement(s)");
        // A run that only added cash rows still counts as done, even with no new trades.
        var touched = imported > 0 || corrected > 0 || outcome?.Imported > 0;

        if (job is not null)
        {
            job.Icon = touched ? "✅" : "⚠️";
            job.Status = !touched
                ? "Nothing new"
                : outcome?.Imported > 0
                    ? $"Imported {imported} trade(s), {outcome.Imported} cash"
                    : imported == 0
                        ? $"Corrected {corrected}"
                        : $"Imported {imported}";
            job.Detail = $"{statement.Institution} · " +
                         (duplicates > 0
                             ? $"{imported} trade(s) added, {duplicates} already held."
                             : $"{imported} trade(s) added — see {PreviewScope} ▸ Assets.") + correctedSentence + cashDetail;
            MarkFiled(job, "Statement", statement.Id);
        }

        StatusMessage = (duplicates > 0
            ? $"Imported {imported} trade(s); skipped {duplicates} already imported."
            : $"Imported {imported} trade(s) into {PreviewScope} ▸ Assets, filed under {statement.Institution}.")
            + correctedSentence + cashDetail;
    }

    [RelayCommand]
    private async Task CancelImportAsync()
    {
        // Nothing was written.
        if (_awaitingReview is { } job)
        {
            job.Icon = "🚫";
            job.Status = "Skipped";
            job.Detail = "Nothing was imported from this file.";
        }

        ClosePreview();
        StatusMessage = "Import cancelled — nothing was written.";
        // The queue carries on after a skip just as it does after a confirm.
        await ProcessQueueAsync();
    }

    private void ClosePreview()
    {
        HasPreview = false;
        IsTradePreview = false;
        _awaitingReview = null;
        _pendingStatement = null;
        _pendingImagePath = null;
        _pendingPageNote = "";
        // Cleared so the next BeginPreview parses a new statement instead of reusing the re-read
        // one.
        _rereading = null;
        PreviewRows.Clear();
        TradeRows.Clear();
        PreviewRejected.Clear();
        PreviewWarning = "";
        PreviewSummary = "";
        // Cleared here because a trade-only review never reloads the account note.
        PreviewAccountNote = "";
        HasCashRows = false;
    }
}
