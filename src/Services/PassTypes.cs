/*
 * Immutable records for a pass ticket and for the result of a node check.
 */
namespace Obronix.AI.Services;

public sealed record PassTicket(string Ticket, string Kind, long Until, long RefreshAfter, long GotAt, string PayKey);

// Отметка проверки узла и её итог.
// NextAt — когда проверять снова.
public sealed record PassNodeState(long At, bool Ok, int Code, int Ttl, string? Error, long NextAt, string? Ag = null);
