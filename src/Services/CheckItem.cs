/*
 * Immutable record of one named check's status and detail text; Raw defaults to null and
 * ReportOnly to false.
 */
namespace Obronix.AI.Services;

public sealed record CheckItem(string Name, CheckStatus Status, string Detail, string Raw = null,
    bool ReportOnly = false);
