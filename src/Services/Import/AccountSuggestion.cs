using CynoVo.Models;

namespace CynoVo.Services.Import;

/// <summary>
/// The account <see cref="StatementAccounts.Suggest"/> proposes for a statement's rows: an account
/// already here (Match), or one to make (Draft), whether the draft is to be preselected, and the
/// sentence that says why.
/// </summary>
public sealed record AccountSuggestion(Account? Match, Account? Draft, bool Preselect, string Note);
