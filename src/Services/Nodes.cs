/*
 * Holds the fixed list of two app servers and picks which one the app uses. Choose downloads the
 * node summary, passes its sections to the DNS, pass and diagnostics code, and records Google
 * geolocation data. It then draws a node by weight and saves its id and the time of choice in
 * settings, where Current and ChosenAt read them back. RefreshGoogle re-reads only the geolocation
 * part. IsOurPacUrl tells the app's own proxy-config addresses apart from foreign ones.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Obronix.AI.Services;

/// <summary>Сервер, к которому подключается приложение.</summary>
public sealed record AppNode(string Id, string PacUrl, string DevProxy, string PassUrl, string Ip);

/// <summary>Google-геолокация узла: место, состояние и время замера.</summary>
public sealed record GoogleGeo(string Place, string State, DateTimeOffset At);

/// <summary>
/// Серверы приложения: PAC-адрес, прокси для запросов самого приложения и адрес pass каждого узла.
/// </summary>
public static class Nodes
{
    public static readonly AppNode[] All =
    {
        new("nl1", "https://ai.obronix.example/proxy-v2.pac", "203.0.113.10:8890", "https://203.0.113.10/pass", "203.0.113.10"),
        new("nl2", "https://ai.obronix.example/proxy-nl2-v2.pac", "203.0.113.20:8890", "https://203.0.113.20:9443/pass", "203.0.113.20"),
    };

    /// <summary>Прежние PAC-адреса: их тоже считаем своими.</summary>
    public static readonly string[] LegacyPacUrls =
    {
        "https://ai.obronix.example/proxy.pac",
        "https://ai.obronix.example/proxy-nl2.pac",
        "https://ai.obronix.example/proxy_free.pac",
    };

    /// <summary>Переигрывать узел приложения не чаще чем раз в столько.</summary>
    public static readonly TimeSpan RepickAfter = TimeSpan.FromHours(12);

    /// <summary>
    /// This equals one of the LegacyPacUrls entries, so IsOurPacUrl already accepts it.
    /// </summary>
    public const string FreePacUrl = "https://ai.obronix.example/proxy_free.pac";
    private const string NodesUrl = "https://ai.obronix.example/nodes.json";

    /// <summary>Номер сервера в UI (1-й, 2-й) — не бренд узла.</summary>
    public static string Label(AppNode n) => "Сервер " + (Array.IndexOf(All, n) + 1);

    /// <summary>Google-геолокация каждого узла со временем замера (поле google сводки узлов).</summary>
    public static readonly ConcurrentDictionary<string, GoogleGeo> Google = new();

    /// <summary>
    /// Узел приложения: сохранённый в настройках, а если его нет — первый.
    /// </summary>
    public static AppNode Current
    {
        get
        {
            var id = JsonFile.Str(Settings.Snapshot(), "appNode");
            // A missing id or one no longer in All falls back to the first node.
            return All.FirstOrDefault(n => n.Id == id) ?? All[0];
        }
    }

    /// <summary>Когда жеребьёвка выбрала текущий узел.</summary>
    public static DateTimeOffset ChosenAt =>
        JsonFile.Num(Settings.Snapshot(), "appNodeChosenAt") is { } t
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)t)
            : DateTimeOffset.MinValue;

    private static void Remember(AppNode n)
    {
        // Id and timestamp are written in one patch, so ChosenAt always belongs to the saved node.
        // The timestamp is in Unix milliseconds.
        Settings.Patch(o =>
        {
            o["appNode"] = n.Id;
            o["appNodeChosenAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        });
    }

    /// <summary>Закрепить узел приложения по его id.</summary>
    public static void Pin(string id)
    {
        var node = All.FirstOrDefault(x => x.Id == id);
        // Unknown ids are ignored and the current choice stays.
        if (node != null) Remember(node);
    }

    /// <summary>
    /// Выбор узла приложения: взвешенная жеребьёвка по сводке узлов. Узлы с нулевым весом
    /// или up=false не участвуют. Нет сводки — остаёмся на прежнем.
    /// </summary>
    public static async Task<AppNode> Choose(string reason)
    {
        JsonObject? summary = null;
        var prev = Current;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, NodesUrl);
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // The summary gets at most 4 seconds. On timeout, network error, bad JSON or a
            // non-success status, summary stays null and the previous node is kept.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var resp = await Net.Direct.SendAsync(req, cts.Token);
            if (resp.IsSuccessStatusCode && JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is JsonObject s)
            {
                // These updates run only when the summary parsed as a JSON object. Otherwise those
                // components keep their earlier configuration.
                ObronixDns.UpdateExtraNames(s["nrpt"], reason);
                ObronixDns.UpdateV2Names(s["nrpt2"], reason);
                ObronixDns.UpdateServers(s["dns"], reason);
                Pass.UpdateConfig(s["pass"], reason);
                Diagnostics.UpdateReportUrl(s["report"]);
                ReadGoogle(s);
                summary = s;
            }
        }
        catch (Exception e) { Log.Warn($"Узел приложения ({reason}): сводка узлов недоступна: {e.Message}"); }

        Dictionary<string, double>? weights = null;
        if (summary?["nodes"] is JsonArray arr)
        {
            weights = new();
            foreach (var it in arr.OfType<JsonObject>())
            {
                var id = JsonFile.Str(it, "id");
                if (id == null) continue;
                var w = JsonFile.Num(it, "weight");
                // A node takes part only with an id, a positive weight and "up" not false. A
                // missing "up" counts as up. Ids absent from All are dropped when the candidates
                // are built below.
                if (w is { } v && JsonFile.Bool(it, "up") != false && v > 0) weights[id] = v;
            }
        }

        // Узлы, чей pass подряд не отвечает, исключаем — но только если останется хоть один другой.
        var candidates = weights is null ? new() : All.Where(n => weights.ContainsKey(n.Id)).ToList();
        var down = candidates.Where(n => Pass.FailRun(n.Id) >= Pass.FailoverAfter).ToList();
        // The condition down.Count < candidates.Count keeps at least one candidate. If every node
        // has failed Pass.FailoverAfter or more times in a row, none is excluded.
        if (down.Count > 0 && down.Count < candidates.Count)
        {
            Log.Info($"Узел приложения ({reason}): {string.Join(",", down.Select(n => n.Id))} не отвечает – не выбираем");
            candidates = candidates.Except(down).ToList();
        }

        // weights is null when no usable summary or "nodes" array came back. An empty candidate
        // list means no known node has a positive weight.
        if (weights is null || candidates.Count == 0)
        {
            Log.Info($"Узел приложения ({reason}): остаёмся на {prev.Id}");
            Remember(prev); // сбрасываем «срок годности» — жеребьёвкой запросто мог выпасть тот же узел
            return prev;
        }

        var total = candidates.Sum(n => weights[n.Id]);
        var pick = Random.Shared.NextDouble() * total;
        // This default covers floating-point rounding, where subtracting every weight can leave
        // pick slightly above zero.
        AppNode chosen = candidates[^1];
        foreach (var n in candidates)
        {
            // Example with nl1=3 and nl2=1, so the total is 4. A pick of 2.5 becomes -0.5 at nl1,
            // so nl1 is chosen. A pick of 3.5 becomes 0.5, then -0.5, so nl2 is chosen. The odds
            // are 3 to 1.
            pick -= weights[n.Id];
            if (pick <= 0) { chosen = n; break; }
        }
        Remember(chosen);
        // The log lists all weights in JSON-like form with invariant decimals, including nodes
        // excluded as down.
        Log.Info($"Узел приложения ({reason}): {chosen.Id}{(chosen.Id != prev.Id ? " (был " + prev.Id + ")" : "")}, веса {{{string.Join(",", weights.Select(kv => "\"" + kv.Key + "\":" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)))}}}");
        return chosen;
    }

    /// <summary>
    /// Читает из сводки Google-геолокацию каждого узла (место, состояние, время замера).
    /// </summary>
    private static void ReadGoogle(JsonObject s)
    {
        if (s["nodes"] is not JsonArray arr) return;
        foreach (var it in arr.OfType<JsonObject>())
        {
            var id = JsonFile.Str(it, "id");
            if (id is null || it["google"] is not JsonObject g) continue;
            var place = JsonFile.Str(g, "place");
            // "at" is in Unix seconds, unlike appNodeChosenAt, which uses milliseconds. Nodes
            // without a place or time are skipped and keep any earlier entry. A missing state
            // becomes "unknown".
            if (string.IsNullOrEmpty(place) || JsonFile.Num(g, "at") is not { } at) continue;
            Google[id] = new GoogleGeo(place, JsonFile.Str(g, "state") ?? "unknown",
                DateTimeOffset.FromUnixTimeSeconds((long)at));
        }
    }

    /// <summary>Обновляет из сводки узлов только Google-данные (для окна Flow).</summary>
    public static async Task RefreshGoogle()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, NodesUrl);
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var resp = await Net.Direct.SendAsync(req, cts.Token);
            if (resp.IsSuccessStatusCode && JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is JsonObject s)
                ReadGoogle(s);
        }
        catch (Exception e) { Log.Warn($"Сводка узлов для окна Flow недоступна: {e.Message}"); }
    }

    /// <summary>Наш ли это PAC: адрес узла, прежний адрес или встроенный PAC-сервер.</summary>
    public static bool IsOurPacUrl(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return false;
        v = v.Trim();
        if (!All.Any(n => string.Equals(n.PacUrl, v, StringComparison.OrdinalIgnoreCase))
            && !LegacyPacUrls.Any(u => string.Equals(u, v, StringComparison.OrdinalIgnoreCase)))
            return Regex.IsMatch(v, @"^http://127\.0\.0\.1:\d+/proxy\.pac$", RegexOptions.IgnoreCase)
                   && v.Contains(":" + PacServer.Port + "/");
        return true;
    }
}
