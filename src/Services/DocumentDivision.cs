using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Moves a filed document from one division to another while it stays filed. A
/// receipt that turns out to be a pay stub is the motivating case, but the same
/// bridge works between any two of receipts, income and statements.
///
/// The three divisions do not share a record type, a parser or even a schema —
/// a <see cref="Statement"/> keeps period dates and balances where an
/// <see cref="Income"/> keeps an employer, a pay period and two totals. So the
/// bridge does not try to be clever about the column shapes: it reads the
/// document into the small set of fields that mean the same thing in every
/// division (who, when, how much, the raw text, the image, the scope, the tags
/// and the user's own fields), writes those into the new table through that
/// table's own insert, and deletes the old row.
///
/// Detail that has no column on the other side travels in the user's fields as
/// a note. A receipt's line items cannot come across, and the result says so.
/// </summary>
public static class DocumentDivision
{
    public const string Receipt = "Receipt";
    public const string Income = "Income";
    public const string Statement = "Statement";

    public static readonly string[] Kinds = { Receipt, Income, Statement };

    /// <summary>
    /// Any unrecognised kind falls to the receipts label, and Income is labelled with its own
    /// constant.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        Income => Income,
        Statement => "Statements",
        _ => "Receipts",
    };

    public static string Icon(string kind) => kind switch
    {
        Income => "💵",
        Statement => "🏦",
        _ => "🧾",
    };

    /// <summary>
    /// Re-files one document under another division. <paramref name="detail"/>
    /// is the division's own notion of sub-kind — an income document type or a
    /// statement kind — and is offered so the move can carry the user's choice,
    /// but both tables default sensibly when it is absent.
    /// </summary>
    public static DivisionChange Move(Db db, string fromKind, long id, string toKind, string? detail = null)
    {
        // Moving within one division would insert a copy and then delete the original, so it is
        // refused before anything is read.
        if (fromKind == toKind)
        {
            throw new InvalidOperationException($"That document is already filed under {Label(toKind)}.");
        }

        // A stale id is reported as an error rather than moving nothing, and nothing has been
        // written yet at this point.
        var core = Read(db, fromKind, id)
            ?? throw new InvalidOperationException("That record no longer exists.");

        // The new row is written before anything is removed, so a failed insert throws here and
        // leaves the original document in place.
        var (newId, extra) = Write(db, toKind, core, detail);

        // Must run after Write, which supplies the new id, and before Delete, so tag and field
        // rows are copied while they still hang off the old id.
        MoveAttachments(db, fromKind, id, toKind, newId);
        Delete(db, fromKind, id);
        // Runs last and swallows its own failures, so a classifier error cannot undo a move that
        // has already been written and deleted.
        Teach(db, core, toKind, detail);

        var message = extra;
        // Only receipts report a nonzero count; the income and statement readers always set it to
        // zero.
        if (core.LineItems > 0)
        {
            message += $" {core.LineItems} line item(s) could not come across.";
        }

        return new DivisionChange(toKind, newId, core.LineItems, message);
    }

    public static DivisionChange ReceiptToIncome(Db db, Receipt receipt, string docType = "Pay stub")
        => Move(db, Receipt, receipt.Id, Income, docType);

    public static DivisionChange IncomeToReceipt(Db db, Income income)
        => Move(db, Income, income.Id, Receipt);

    // ------------------------------------------------------------------
    // Reading
    // ------------------------------------------------------------------

    private static DocumentCore? Read(Db db, string kind, long id) => kind switch
    {
        Receipt => ReadReceipt(db, id),
        Income => ReadIncome(db, id),
        Statement => ReadStatement(db, id),
        _ => null,
    };

    private static DocumentCore? ReadReceipt(Db db, long id)
    {
        var receipt = db.GetReceipts().FirstOrDefault(x => x.Id == id);
        if (receipt is null) return null;

        return new DocumentCore(
            Title: receipt.Store == "Unknown store" ? "" : receipt.Store,
            When: receipt.PurchasedAt,
            Amount: receipt.Total,
            Secondary: receipt.Subtotal,            // a pay stub's gross, when one was carried forward
            Scope: receipt.Scope,
            ImagePath: receipt.ImagePath,
            RawText: receipt.RawText,
            Tags: receipt.Tags,
            CustomFields: receipt.CustomFields,
            CreatedAt: receipt.CreatedAt,
            LineItems: receipt.Items.Count,
            Note: receipt.Tax is > 0m
                ? $"Sales tax on the original receipt: {receipt.Tax:C}"
                : null);
    }

    private static DocumentCore? ReadIncome(Db db, long id)
    {
        var income = db.GetIncomes().FirstOrDefault(x => x.Id == id);
        if (income is null) return null;

        return new DocumentCore(
            Title: income.Source == "Unknown source" ? "" : income.Source,
            When: income.ReceivedAt,
            Amount: income.Net,
            Secondary: income.Gross,
            Scope: income.Scope,
            ImagePath: income.ImagePath,
            RawText: income.RawText,
            Tags: income.Tags,
            CustomFields: income.CustomFields,
            CreatedAt: income.CreatedAt,
            LineItems: 0,
            Note: income.TaxTotal > 0m
                ? $"Withholding on the original income record: {income.TaxTotal:C}"
                : null);
    }

    private static DocumentCore? ReadStatement(Db db, long id)
    {
        var statement = db.GetStatements().FirstOrDefault(x => x.Id == id);
        if (statement is null) return null;

        // The original statement's period and balances cannot be expressed in
        // the other divisions' columns, so they travel in the note instead of
        // being silently dropped.
        var detail = statement.PeriodStart is null && statement.OpeningBalance is null
            ? null
            : "From the original statement — period " + statement.PeriodDisplay
              + (statement.OpeningBalance is { } o ? $", opening {o:C}" : "")
              + (statement.ClosingBalance is { } c ? $", closing {c:C}" : "");

        return new DocumentCore(
            Title: statement.Institution == "Unknown institution" ? "" : statement.Institution,
            When: statement.StatementDate,
            Amount: statement.HeadlineValue ?? 0m,
            Secondary: null,
            Scope: statement.Scope,
            ImagePath: statement.ImagePath,
            RawText: statement.RawText,
            Tags: statement.Tags,
            CustomFields: statement.CustomFields,
            CreatedAt: statement.CreatedAt,
            LineItems: 0,
            Note: detail);
    }

    // ------------------------------------------------------------------
    // Writing
    // ------------------------------------------------------------------

    private static (long Id, string Report) Write(Db db, string kind, DocumentCore core, string? detail) => kind switch
    {
        Receipt => WriteReceipt(db, core),
        Income => WriteIncome(db, core, detail),
        Statement => WriteStatement(db, core, detail),
        _ => throw new ArgumentException($"Unknown division '{kind}'."),
    };

    private static (long Id, string Report) WriteReceipt(Db db, DocumentCore core)
    {
        // Tax and line items have no place here; Tax reaches the user only through the note
        // appended to CustomFields.
        var receipt = new Receipt
        {
            Store = core.Title.Length == 0 ? "Unknown store" : core.Title,
            PurchasedAt = core.When,
            Total = core.Amount,
            Subtotal = core.Secondary,
            Scope = core.Scope,
            Tags = core.Tags,
            CustomFields = Append(core.CustomFields, core.Note),
            ImagePath = core.ImagePath,
            RawText = core.RawText,
            CreatedAt = core.CreatedAt,
        };

        db.InsertReceipt(receipt);
        TryEnsureEntity(db, receipt.Store, "Merchant");

        return (receipt.Id,
            $"Moved to Receipts — {receipt.Store}, {receipt.Total:C}. "
            + "Add a line-item breakdown in its detail view if you want one.");
    }

    private static (long Id, string Report) WriteIncome(Db db, DocumentCore core, string? docType)
    {
        var income = new Income
        {
            Source = core.Title.Length == 0 ? "Unknown source" : core.Title,
            DocType = string.IsNullOrWhiteSpace(docType) ? "Pay stub" : docType!,
            ReceivedAt = core.When,
            Net = core.Amount,
            Gross = core.Secondary,
            Scope = core.Scope,
            Tags = core.Tags,
            CustomFields = Append(core.CustomFields, core.Note),
            ImagePath = core.ImagePath,
            RawText = core.RawText,
            CreatedAt = core.CreatedAt,
        };

        db.InsertIncome(income);
        TryEnsureEntity(db, income.Source, "Employer");

        return (income.Id, $"Moved to Income as a {income.DocType.ToLowerInvariant()} — {income.Source}, {income.Net:C}.");
    }

    private static (long Id, string Report) WriteStatement(Db db, DocumentCore core, string? statementKind)
    {
        // A detector match is preferred over the carried title, and "Unknown institution" is used
        // only when neither gives a name.
        var guess = InstitutionDetector.Detect(core.RawText, db);
        var institution = guess.IsKnown ? guess.Name
            : core.Title.Length > 0 ? core.Title
            : "Unknown institution";

        // The detail may be an income document type, which the statement side
        // does not accept, so only a known statement kind is passed through.
        var kind = string.IsNullOrWhiteSpace(statementKind) || !StatementKinds.All.Contains(statementKind!)
            ? guess.SuggestedKind ?? "Bank statement"
            : statementKind!;

        var statement = new Statement
        {
            Institution = institution,
            Kind = kind,
            StatementDate = core.When,
            ClosingBalance = core.Amount == 0m ? null : core.Amount,
            Scope = core.Scope,
            Tags = core.Tags,
            CustomFields = Append(core.CustomFields, core.Note),
            ImagePath = core.ImagePath,
            RawText = core.RawText,
            CreatedAt = core.CreatedAt,
        };

        // Re-parse while we have the text, so the period and account are not
        // lost in the move even though the source row is about to disappear.
        if (!string.IsNullOrWhiteSpace(core.RawText))
        {
            var parsed = StatementParser.Parse(core.RawText, db, institution, kind);
            statement.PeriodStart = parsed.PeriodStart;
            statement.PeriodEnd = parsed.PeriodEnd;
            statement.AccountLast4 = parsed.AccountLast4;
            statement.AccountLabel = parsed.AccountLabel;
            statement.OpeningBalance = parsed.OpeningBalance;

            // Parsed values win over the carried amount only when the parser found one, so a
            // failed parse keeps the carried amount.
            if (parsed.ClosingBalance is not null)
            {
                statement.ClosingBalance = parsed.ClosingBalance;
            }

            if (parsed.PortfolioValue is not null)
            {
                statement.PortfolioValue = parsed.PortfolioValue;
                // For kinds that hold trades the portfolio value is the headline, so the closing
                // balance is cleared rather than kept alongside it.
                if (StatementKinds.HoldsTrades(kind))
                {
                    statement.ClosingBalance = null;
                }
            }
        }

        db.InsertStatement(statement);
        TryEnsureEntity(db, statement.Institution, "Institution");

        return (statement.Id, $"Moved to Statements — {statement.Institution}, {kind.ToLowerInvariant()}, {statement.PeriodDisplay}.");
    }

    // ------------------------------------------------------------------
    // The rest
    // ------------------------------------------------------------------

    private static void Delete(Db db, string kind, long id)
    {
        // An unknown kind deletes nothing; Move cannot reach here with one, because Read has
        // already returned null for it.
        switch (kind)
        {
            case Receipt: db.DeleteReceipt(id); break;
            case Income: db.DeleteIncome(id); break;
            case Statement: db.DeleteStatement(id); break;
        }
    }

    /// <summary>
    /// The move is also a correction: the document went to this division because
    /// the classifier and the institution detector decided so, and got it wrong.
    /// Teaching those engines what the document really was means the next
    /// upload of the same kind of document is not wrong again.
    /// </summary>
    private static void Teach(Db db, DocumentCore core, string toKind, string? detail)
    {
        // With no text there is nothing for either engine to learn from.
        if (string.IsNullOrWhiteSpace(core.RawText))
        {
            return;
        }

        var taught = toKind switch
        {
            Receipt => Receipt,
            Income => string.IsNullOrWhiteSpace(detail) ? "Pay stub" : detail!,
            _ => detail switch
            {
                "Brokerage statement" => "Brokerage statement",
                "Crypto statement" => "Crypto statement",
                _ => "Bank statement",
            },
        };

        try
        {
            new DocumentClassifier(db).Learn(core.RawText, taught);
        }
        catch
        {
            // Teaching is an improvement, never something the move depends on.
        }

        // The title is the name carried from the old record, so the detector learns only when one
        // was recorded.
        if (toKind == Statement && core.Title.Length > 0)
        {
            InstitutionDetector.Learn(db, core.RawText, core.Title);
        }
    }

    /// <summary>
    /// Carries hashtags and user-defined fields across to the document's new id.
    /// A fresh insert gets a new id, so those rows would otherwise be orphaned
    /// by the old id or cascaded away with the old row.
    /// </summary>
    private static void MoveAttachments(Db db, string fromKind, long fromId, string toKind, long toId)
    {
        try
        {
            // Failures here are swallowed, so the move still completes even if tags or fields do
            // not come across.
            var tags = db.GetDocTagIds(fromKind, fromId);
            if (tags.Count > 0)
            {
                db.SetDocTags(toKind, toId, tags);
            }

            var fields = db.GetDocFields(fromKind, fromId);
            if (fields.Count > 0)
            {
                db.SetDocFields(toKind, toId, fields);
            }
        }
        catch
        {
            // Attachments are a convenience, never something the move depends on.
        }
    }

    private static void TryEnsureEntity(Db db, string name, string kind)
    {
        try
        {
            db.EnsureEntity(name, kind);
        }
        catch
        {
            // Entities are navigation, not state.
        }
    }

    private static string? Append(string? existing, string? note)
    {
        // An empty or whitespace-only note leaves the existing fields unchanged.
        if (string.IsNullOrWhiteSpace(note))
        {
            return existing;
        }

        // Trailing whitespace is trimmed so the note starts on its own line, for example "a: 1\n"
        // plus a note gives "a: 1\n" followed by that note.
        return string.IsNullOrWhiteSpace(existing)
            ? note
            : existing.TrimEnd() + "\n" + note;
    }

    /// <summary>
    /// The part of a document that every division stores, gathered before the
    /// document exists in any of them.
    /// </summary>
    private sealed record DocumentCore(
        string Title,
        DateTime When,
        decimal Amount,
        decimal? Secondary,
        string? Scope,
        string? ImagePath,
        string? RawText,
        string? Tags,
        string? CustomFields,
        DateTime CreatedAt,
        int LineItems,
        string? Note);
}
