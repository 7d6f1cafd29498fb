/*
 * Defines an immutable positional record pairing a label with a decimal amount.
 */
namespace CynoVo.Services.Export;

/// <summary>
/// Omitted Detail defaults to empty text and omitted IsManual to false.
/// </summary>
public sealed record StatementLine(
    string Label,
    decimal Amount,
    string Detail = "",
    bool IsManual = false);
