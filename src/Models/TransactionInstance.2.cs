using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Models;

/// <summary>
/// ONE money movement that one or more documents have reported. Whatever
/// computes totals uses <see cref="Canonical"/> to stand for the instance.
/// Every supporting record is kept in <see cref="Evidence"/>, so no evidence
/// is deleted.
/// </summary>
public sealed class TransactionInstance
{
    /// <summary>
    /// The key is the canonical record's, so an instance is found by the same key as its first
    /// document.
    /// </summary>
    public string Key => Canonical.Key;
    /// <summary>
    /// Throws when Evidence is empty, so every instance needs at least one record; reorder Evidence
    /// and Canonical, Key and Detailed's fallback all change.
    /// </summary>
    public TransactionEvidence Canonical => Evidence[0];

    /// <summary>Every record that evidences this instance, the canonical one first.</summary>
    public List<TransactionEvidence> Evidence { get; init; } = new List<TransactionEvidence>();

    /// <summary>The one event time that every consumer uses.</summary>
    public required DateTime At { get; init; }
    /// <summary>
    /// One amount for the instance, so totals count the payment once however many documents report
    /// it.
    /// </summary>
    public required decimal Amount { get; init; }
    public string Scope { get; init; } = "Personal";
    public string Title { get; init; } = "";
    /// <summary>The instance's own category, resolved once.</summary>
    public string Category { get; init; } = "";

    /// <summary>
    /// Counts every record, canonical included; a lone document gives 1 and IsCoupled false.
    /// </summary>
    public int EvidenceCount => Evidence.Count;
    public bool IsCoupled => Evidence.Count > 1;

    /// <summary>How this instance's amount splits across scopes.</summary>
    public IReadOnlyList<ScopeShare> Breakdown { get; init; } = Array.Empty<ScopeShare>();

    /// <summary>True when the legs in <see cref="Breakdown"/> span more than one
    /// distinct scope (case-insensitive).</summary>
    public bool IsSplitAcrossScopes
        => Breakdown.Select(s => s.Scope).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;

    /// <summary>This instance's amount from legs of <paramref name="scope"/>
    /// (case-insensitive). Zero when no leg carries it.</summary>
    public decimal AmountFor(string scope)
        => Breakdown.Where(s => s.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
            .Sum(s => s.Amount);

    /// <summary>
    /// The record to show in a detail view: the first one with an image, else
    /// the first scanned one, else the canonical record.
    /// </summary>
    public TransactionEvidence Detailed => Evidence.FirstOrDefault(e => e.HasImage)
        ?? Evidence.FirstOrDefault(e => e.Origin == EvidenceOrigin.Scan)
        ?? Canonical;

    /// <summary>Every record that evidences this instance except the canonical one.</summary>
    public IEnumerable<TransactionEvidence> Supporting =>
        Evidence.Where(e => !e.IsCanonical);

    /// <summary>
    /// Two records read like "2 documents · scan + email", lowercasing each origin label; three or
    /// more give only the count.
    /// </summary>
    public string EvidenceSummary => Evidence.Count switch
    {
        1 => Canonical.OriginLabel,
        2 => "2 documents · " + string.Join(" + ",
            Evidence.Select(e => e.OriginLabel.ToLowerInvariant())),
        _ => $"{Evidence.Count} documents agree on this one transaction",
    };
}
