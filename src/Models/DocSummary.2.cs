using System;
using Microsoft.Data.Sqlite;

namespace CynoVo.Models;

/// <summary>
/// A record the documents share.
/// ImagePath is the picture on disk when there is one to show, and absent otherwise.
/// </summary>
public record DocSummary(
    string Kind,
    long   Id,
    string Title,
    decimal Amount,
    DateTime When,
    DateTime CreatedAt,
    string Scope,
    string? ImagePath = null);
