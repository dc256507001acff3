/*
 * Runs a loopback-only HTTP listener that answers GET or HEAD for /proxy.pac with the PAC file at
 * CurrentPacUrl. It prefers the disk cache and refreshes that cache in the background, and falls
 * back to a network fetch when no copy exists. Successful bodies pass through Decorate so that
 * selected names go DIRECT. Fetch shares one download per address and writes results into a JSON
 * cache guarded by a single lock. Probe checks an address on its own and explains why it failed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Obronix.AI.Services;

// Локальный PAC-сервер: отдаёт PAC-файл с сервера или из кэша по адресу 127.0.0.1.
public static class PacServer
{
    /// <summary>
    /// This is the default port; Start overwrites it with the port actually bound, so LocalUrl
    /// changes if 19823 is taken.
    /// </summary>
    public static int Port { get; private set; } = 19823;
    public static string LocalUrl => $"http://127.0.0.1:{Port}/proxy.pac";

    static TcpListener? _listener;
    static CancellationTokenSource? _cts;
    // Где сейчас лежит PAC-файл.
    public static string CurrentPacUrl { get; set; } = "";
    public static bool Running => _listener != null;

    /// <summary>
    /// Keyed by URL. Fetch removes each entry once its task has ended, so a later request starts a
    /// fresh download.
    /// </summary>
    static readonly ConcurrentDictionary<string, Task<string?>> InFlight = new();

    static string CachePath => AppInfo.Data("pac-cache.json");
    /// <summary>
    /// Serialises the read-modify-write of the cache file, so parallel fetches of different URLs
    /// don't drop each other's entries.
    /// </summary>
    static readonly object CacheGate = new();

    public static void Start()
    {
        // A second call while the listener is running does nothing.
        if (_listener != null) return;
        try
        {
            _listener = new TcpListener(IPAddress.Loopback, 19823);
            _listener.Start();
        }
        catch (SocketException)
        {
            Log.Warn("PAC сервер: порт 19823 занят, беру свободный");
            // Port 0 lets the OS pick a free port, which is read back into Port below.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
        }
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The loop captures this local copy, so it keeps using this listener even after Stop
        // clears the field.
        var l = _listener;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient c;
                // Any accept failure, including the cancellation from Stop, ends the loop.
                try { c = await l.AcceptTcpClientAsync(ct); } catch { break; }
                // Each connection is served on its own task, so a slow client does not block
                // accepting.
                _ = Task.Run(() => Serve(c));
            }
        });
        Log.Info($"PAC сервер запущен на порту {Port}");
    }
    public static void Stop()
    {
        try { _cts?.Cancel(); _listener?.Stop(); } catch { }
        // Port keeps its last value, and Start may bind again afterwards.
        _listener = null;
    }

    static async Task Serve(TcpClient c)
    {
        using (c)
        {
            try
            {
                // ReceiveTimeout does not reach async reads, so the 5 s wait is a token.
                using var wait = new CancellationTokenSource(5000);
                var s = c.GetStream();
                var buf = new byte[4096];
                // Only one read of at most 4096 bytes is made. Only the first line is used, so the
                // rest of the headers are ignored.
                var n = await s.ReadAsync(buf, wait.Token);
                var req = Encoding.ASCII.GetString(buf, 0, Math.Max(0, n));
                var first = req.Split('\n')[0];
                string body, status, source = "";
                // Prefix match, so "GET /proxy.pac?x=1" is also served. Every other request gets
                // 404.
                if (first.StartsWith("GET /proxy.pac", StringComparison.Ordinal) || first.StartsWith("HEAD /proxy.pac", StringComparison.Ordinal))
                {
                    var url = CurrentPacUrl;
                    // Кэш раньше сети: при наличии копии файл отдаётся сразу.
                    var cached = ReadCache(url);
                    if (cached != null)
                    {
                        // The cached copy is returned at once. The background fetch only updates
                        // the file for the next request.
                        _ = Fetch(url); // обновить кэш в фоне
                        body = cached;
                        status = "200 OK";
                        source = "cache";
                    }
                    else if ((url.Length > 0 ? await Fetch(url) : null) is { } fetched)
                    {
                        body = fetched;
                        status = "200 OK";
                        source = "server";
                    }
                    else
                    {
                        body = "Error fetching PAC file";
                        status = "500 Internal Server Error";
                    }
                }
                else
                {
                    body = "Not found";
                    status = "404 Not Found";
                }
                // Only real PAC bodies are decorated; the error texts go out unchanged.
                if (status == "200 OK") body = Decorate(body);
                var data = Encoding.UTF8.GetBytes(body);
                // Content-Length is the UTF-8 byte count, not the character count. Connection:
                // close limits each connection to one request.
                var hdr = $"HTTP/1.1 {status}\r\nContent-Type: application/x-ns-proxy-autoconfig\r\nCache-Control: no-cache\r\n" +
                    (source.Length > 0 ? $"X-Obronix-Pac-Source: {source}\r\n" : "") +
                    $"Content-Length: {data.Length}\r\nConnection: close\r\n\r\n";
                await s.WriteAsync(Encoding.ASCII.GetBytes(hdr));
                // HEAD gets the same headers, including Content-Length, but no body.
                if (!first.StartsWith("HEAD", StringComparison.Ordinal)) await s.WriteAsync(data);
            }
            catch { }
        }
    }

    static readonly Regex FindRe = new(@"function\s+FindProxyForURL\s*\(");

    // Оборачивает FindProxyForURL: активные имена из ObronixDns идут напрямую, остальное — в исходную функцию.
    public static string Decorate(string pac)
    {
        var names = ObronixDns.ActiveV2Names();
        // The PAC is returned unchanged when there are no names or ObronixDns is not applied.
        if (names.Count == 0 || !ObronixDns.Applied) return pac;
        var ms = FindRe.Matches(pac);
        // Zero or several declarations leave the PAC unchanged, because there would be no single
        // function to rename.
        if (ms.Count != 1) return pac;
        var m = ms[0];
        // For example, the names ".example.org" and "a.test" give dnsDomainIs(h, ".example.org")
        // || h == "a.test". Only h is lowercased; names are compared as given.
        var host = string.Join(" || ", names.Select(n => n.StartsWith('.') ? $"dnsDomainIs(h, \"{n}\")" : $"h == \"{n}\""));
        // The original declaration is renamed to __obronixPac, keeping its parameter list and
        // body. A new FindProxyForURL is appended that checks the names first and otherwise
        // delegates to it.
        return $"{pac[..m.Index]}function __obronixPac({pac[(m.Index + m.Length)..]}\n" +
            $"// OBRONIX AI 2: Antigravity – напрямую, адрес узла даёт правило NRPT\n" +
            $"function FindProxyForURL(url, host) {{\n  var h = host.toLowerCase();\n  if ({host}) return \"DIRECT\";\n  return __obronixPac(url, host);\n}}\n";
    }

    // Одна загрузка на адрес: параллельные запросы ждут одну и ту же задачу.
    public static Task<string?> Fetch(string url)
    {
        var task = InFlight.GetOrAdd(url, u => Task.Run<string?>(async () =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var body = await Net.Direct.GetStringAsync(u, cts.Token);
                // Bodies without the function name are rejected, so an error page never reaches the
                // cache.
                if (!body.Contains("FindProxyForURL", StringComparison.Ordinal))
                {
                    Log.Error("Сервер вернул не PAC-файл: " + u, null);
                    return null;
                }
                SaveCache(u, body);
                return body;
            }
            catch (Exception ex)
            {
                Log.Error("Ошибка получения PAC файла: " + ex.Message, null);
                return null;
            }
        }));
        // Removing the entry once the task has ended lets a later call retry after either a
        // failure or a success. The continuation runs after GetOrAdd has stored the task, even for
        // a fetch that fails at once, and removes only that task.
        task.ContinueWith(t => InFlight.TryRemove(new KeyValuePair<string, Task<string?>>(url, t)));
        return task;
    }

    public static string? ReadCache(string url)
    {
        if (url.Length == 0) return null;
        lock (CacheGate)
        {
            // A missing entry or a non-object entry gives null. Empty content is also treated as
            // absent.
            var content = JsonFile.Read(CachePath)[url] is JsonObject e ? JsonFile.Str(e, "content") : null;
            return string.IsNullOrEmpty(content) ? null : content;
        }
    }

    static void SaveCache(string url, string content)
    {
        lock (CacheGate)
        {
            try
            {
                var root = JsonFile.Read(CachePath);
                var old = root[url] is JsonObject e ? JsonFile.Str(e, "content") : null;
                // Unchanged content skips the write, so savedAt keeps the time of the first save.
                if (old == content) return;
                root[url] = new JsonObject { ["content"] = content, ["savedAt"] = License.Iso(DateTime.UtcNow) };
                JsonFile.Write(CachePath, root);
            }
            catch (Exception ex)
            {
                Log.Error("Не удалось сохранить PAC в кэш", ex);
            }
        }
    }

    public static async Task<bool> Verify(string url)
    { var (ok, _) = await Probe(url); return ok; }

    public static async Task<(bool ok, string? detail)> Probe(string url)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var resp = await Net.Direct.GetAsync(url, cts.Token);
            // The body is read before the status check. A non-success response reports its code
            // and the elapsed milliseconds.
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            if (!resp.IsSuccessStatusCode)
                return (false, $"ответ {(int)resp.StatusCode} за {sw.ElapsedMilliseconds} мс");
            return Regex.IsMatch(body, @"FindProxyForURL\s*\(")
                ? (true, null)
                : (false, $"ответ {(int)resp.StatusCode} без FindProxyForURL ({body.Length} байт) за {sw.ElapsedMilliseconds} мс");
        }
        catch (OperationCanceledException) { return (false, $"нет ответа за {sw.ElapsedMilliseconds / 1000} с"); }
        // The codes of the first SocketException in the chain are appended to the message.
        catch (Exception ex) { return (false, Net.Tagged(ex, Log.Chain(ex)) + $" за {sw.ElapsedMilliseconds} мс"); }
    }
}
