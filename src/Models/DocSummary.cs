using System;

namespace CynoVo.Models;

/// <summary>
/// What both archives have in common: enough to be listed, found and sorted. Kept deliberately
/// small — the full records still live on their own tables — so that listing them does not drag
/// the whole image blobs with it.
/// </summary>
public record DocSummary(
    string Kind,
    long Id,
    string Title,
    decimal Amount,
    DateTime When,
    DateTime CreatedAt,
    string Scope,
    string? ImagePath = null);
