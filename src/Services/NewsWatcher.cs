/*
 * Polls an RSS feed about once an hour and raises NewItem when the newest article differs from the
 * id saved in settings. A Timer calls CheckAsync. CheckAsync calls FetchAsync to download the
 * feed, decode it and parse it into NewsItem records. The last seen id is kept under
 * "lastNewsId2", so progress survives restarts.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Obronix.AI.Services;

/// <summary>
/// Лента статей: aitools.php отдаёт RSS 2.0.
/// </summary>
public sealed class NewsWatcher : IDisposable
{
    private const string Feed = "https://www.obronix.example/feeds/aitools.php";
    /// <summary>
    /// One shared client for all instances. It goes direct rather than through the system proxy,
    /// and a request fails after 20 seconds in total.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    }) { Timeout = TimeSpan.FromSeconds(20) };
    private Timer? _timer;
    /// <summary>
    /// Reentrancy flag for CheckAsync: 1 while a check runs, 0 otherwise. It is changed only
    /// through Interlocked.
    /// </summary>
    private int _busy;

    /// <summary>Пришла новая статья.</summary>
    public event Action<NewsItem>? NewItem;

    static NewsWatcher() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("ObronixAI/" + AppInfo.Version);

    /// <summary>
    /// The first check runs 60 seconds after Start, then every hour. The callback discards the
    /// task, so CheckAsync catches and logs its own exceptions.
    /// </summary>
    public void Start() => _timer = new Timer(_ => _ = CheckAsync(), null,
        TimeSpan.FromSeconds(60), TimeSpan.FromHours(1));

    private async Task CheckAsync()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return; // проверка уже идёт
        try
        {
            var items = await FetchAsync();   // свежие — первыми
            if (items.Count == 0) return;
            var latest = items[0];

            // Only the newest item is compared with the stored id. If several articles appeared
            // since the last check, NewItem fires once, for the newest.
            var last = JsonFile.Str(Settings.Snapshot(), "lastNewsId2");
            if (string.IsNullOrEmpty(last))
            {
                // Первый запуск: запоминаем последнюю статью, но ничего не показываем — чтобы
                // новая установка не вывалила все старые статьи.
                Settings.Set("lastNewsId2", latest.Id);
                return;
            }
            if (latest.Id == last) return;
            Settings.Set("lastNewsId2", latest.Id);
            Log.Info("новая статья в ленте: " + latest.Title);
            // Raised on a background thread, not on the UI thread.
            NewItem?.Invoke(latest);
        }
        catch (Exception e) { Log.Error("лента aitools", e); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Лента целиком, свежие — первыми.</summary>
    public static async Task<List<NewsItem>> FetchAsync()
    {
        var bytes = await Http.GetByteArrayAsync(Feed);
        // Кодировка объявлена в XML-прологе: читаем его начало как ASCII, декодируем всё
        // по объявлению и срезаем пролог.
        var head = System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 200));
        var encName = System.Text.RegularExpressions.Regex.Match(head, "encoding=[\"']([^\"']+)[\"']");
        var enc = encName.Success ? encName.Groups[1].Value : "utf-8";
        System.Text.Encoding encoding;
        // An encoding name the runtime doesn't recognise also falls back to UTF-8.
        try { encoding = System.Text.Encoding.GetEncoding(enc); }
        catch { encoding = System.Text.Encoding.UTF8; }
        var xml = System.Text.RegularExpressions.Regex
            .Replace(encoding.GetString(bytes), @"^\s*<\?xml[^>]*\?>", "");

        var doc = System.Xml.Linq.XDocument.Parse(xml);
        return doc.Descendants("item").Select(i =>
        {
            var title = (string?)i.Element("title") ?? "Новая статья";
            var link = FixLink((string?)i.Element("link") ?? "https://www.obronix.example/");
            // Items without a guid use their absolute link as the id, so the same article keeps
            // the same id between checks.
            return new NewsItem(((string?)i.Element("guid") ?? link).Trim(), WebUtility.HtmlDecode(title.Trim()), link);
        }).ToList();
    }

    // Ссылки в ленте бывают относительными — приводим их к абсолютным.
    private static string FixLink(string link)
    {
        link = link.Trim();
        if (link.StartsWith("../")) return "https://www.obronix.example/" + link[3..];
        if (link.StartsWith("/")) return "https://www.obronix.example" + link;
        if (!link.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "https://www.obronix.example/" + link;
        return link;
    }

    public void Dispose() { _timer?.Dispose(); _timer = null; }
}

public sealed record NewsItem(string Id, string Title, string Link);
