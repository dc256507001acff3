using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Windows.Storage;

namespace Obronix.AI.Services;

public sealed record PassNodeState(long At, bool Ok, int Code, int Ttl, string? Error, long NextAt, string? Ag = null);
