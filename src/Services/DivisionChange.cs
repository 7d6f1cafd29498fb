using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>The outcome of reassigning a document to another kind: the kind and id of the
/// new record, how many item rows were discarded, and a message for the user.</summary>
public sealed record DivisionChange(string NewKind, long NewId, int DiscardedItems, string Message);
