/*
 * Holds a CSV import's outcome as two counts and a message.
 */
namespace CynoVo.Services;

public record CsvImportResult(int Imported, int Skipped, string Message);
