using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services.Import;

namespace CynoVo.ViewModels;

/// <summary>
/// One entry in an account picker. Id is null for "no account" and for a pending new one.
/// </summary>
public class AccountChoice
{
    public long? Id { get; init; }
    public string Display { get; init; } = "";
    public AccountKind Kind { get; init; }
    public string Name { get; init; } = "";
    /// <summary>Set when picking this will CREATE an account, to be saved when confirmed.</summary>
    public Account? Draft { get; init; }
    public override string ToString() => Display;

    public static string DisplayFor(Account account)
    {
        var last4 = (account.Last4 ?? "").Trim();
        // The last four digits are added only when the name doesn't already show them, so
        // "Checking 1234" with Last4 "1234" stays as is, while a plain "Checking" becomes
        // "Checking ••1234".
        var digits = last4.Length > 0 && !account.Name.Contains(last4, StringComparison.Ordinal)
            ? $" ••{last4}" : "";
        var inst = string.IsNullOrWhiteSpace(account.Institution) ? "" : $" · {account.Institution}";
        return $"{account.Name}{inst}{digits}";
    }

    /// <summary>The list an account picker offers: none, the saved accounts, and an optional draft.</summary>
    public static List<AccountChoice> For(IEnumerable<Account> accounts, Account? draft, string none)
    {
        // The "none" entry is always first, and Pick falls back to choices[0], so it must stay at
        // index 0.
        var choices = new List<AccountChoice> { new() { Id = null, Display = none } };
        choices.AddRange(accounts.Select(a => new AccountChoice
        {
            Id = a.Id, Display = DisplayFor(a), Kind = a.Kind, Name = a.Name,
        }));
        if (draft is not null)
            choices.Add(new AccountChoice
            {
                Id = null, Display = "＋ New account: " + draft.Name,
                Kind = draft.Kind, Name = draft.Name, Draft = draft,
            });
        return choices;
    }

    /// <summary>Preselect the statement's account when it is known, falling back to none.</summary>
    public static AccountChoice Pick(IReadOnlyList<AccountChoice> choices, AccountSuggestion suggestion)
    {
        // A matched account is chosen only if it is among the listed choices; otherwise the draft
        // or none is considered.
        if (suggestion.Match is not null && choices.FirstOrDefault(c => c.Id == suggestion.Match.Id) is { } matched)
            return matched;
        // Only offer a new account as the default when we actually recognised the statement —
        // a bank as an institution is not the same as this being an account we know nothing about.
        if (suggestion.Preselect && choices.FirstOrDefault(c => c.Draft is not null) is { } draft)
            return draft;
        return choices[0];
    }

    /// <summary>
    /// Turns the choice into an account id, creating one when it is new and none of the saved
    /// accounts already is that account. Returns the name for display too.
    /// </summary>
    public (long? Id, string Name, bool Created) Resolve(Db db, string scope)
    {
        // A plain choice creates nothing, and "none" gives an empty name rather than its display
        // text.
        if (Draft is not { } draft)
            return (Id, Id is null ? "" : Name, false);

        // A pending guess that turns out to match an existing account is reused, not duplicated.
        if (StatementAccounts.Existing(draft, db.GetAccounts(false)) is { } existing)
            return (existing.Id, existing.Name, false);

        // Scope comes from the caller, not from the draft.
        var created = new Account
        {
            Name = draft.Name, Institution = draft.Institution, Kind = draft.Kind,
            Last4 = draft.Last4, Scope = scope, Notes = draft.Notes, CreatedAt = DateTime.Now,
        };
        db.InsertAccount(created);
        return (created.Id, created.Name, true);
    }
}
