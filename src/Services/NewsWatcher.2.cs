using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Obronix.AI.Services;

/// <summary>
/// Новости из RSS-ленты aitools.php: раз в час сверяем первый пункт с
/// сохранённым guid и сообщаем о новой статье.
/// </summary>
public sealed class NewsWatcher : IDisposable
{
    private const string Feed = "https://www.obronix.example/feeds/aitools.php";

    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        // лента может приходить сжатой
        AutomaticDecompression = DecompressionMethods.All,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    }) { Timeout = TimeSpan.FromSeconds(20) };

    static NewsWatcher()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("ObronixAI/" + AppInfo.Version);
    }

    public event Action<NewsItem>? NewItem;

    private Timer? _timer;
    private int _busy;

    public void Start()
    {
        // слегка отстаём от запуска: сеть сразу после входа может ещё не подняться
        _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.FromSeconds(60), TimeSpan.FromHours(1));
    }

    private async Task CheckAsync()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var list = await FetchAsync();
            if (list.Count == 0) return;
            var first = list[0];
            var last = JsonFile.Str(Settings.Snapshot(), "lastNewsId2");
            if (string.IsNullOrEmpty(last)) // самый первый запуск: запоминаем и молчим
            {
                Settings.Set("lastNewsId2", first.Id);
                return;
            }
            if (first.Id != last)
            {
                Settings.Set("lastNewsId2", first.Id);
                Log.Info("новая статья в ленте: " + first.Title);
                NewItem?.Invoke(first);
            }
        }
        catch (Exception ex)
        {
            Log.Error("лента aitools", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>Загружает и разбирает RSS-ленту.</summary>
    public static async Task<List<NewsItem>> FetchAsync()
    {
        var data = await Http.GetByteArrayAsync(Feed);
        static NewsItem Parse(XElement i)
        {
            var title = (string?)i.Element("title") ?? "Новая статья";
            var link = FixLink((string?)i.Element("link") ?? "https://www.obronix.example/");
            return new NewsItem(((string?)i.Element("guid") ?? link).Trim(), WebUtility.HtmlDecode(title.Trim()), link);
        }

        // кодировку берём из XML-заголовка
        var match = Regex.Match(Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 200)), "encoding=[\"']([^\"']+)[\"']");
        var encName = match.Success ? match.Groups[1].Value : "utf-8";
        Encoding encoding;
        try { encoding = Encoding.GetEncoding(encName); }
        catch { encoding = Encoding.UTF8; }
        var decoded = encoding.GetString(data);
        var doc = XDocument.Parse(Regex.Replace(decoded, @"^\s*<\?xml[^>]*\?>", ""));
        return doc.Descendants("item").Select(Parse).ToList();
    }

    /// <summary>Относительная ссылка → абсолютный адрес на сайте ленты.</summary>
    private static string FixLink(string link)
    {
        link = link.Trim();
        if (link.StartsWith("../")) return "https://www.obronix.example/" + link[3..];
        if (link.StartsWith("/")) return "https://www.obronix.example" + link;
        if (!link.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "https://www.obronix.example/" + link;
        return link;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}

public sealed record NewsItem(string Id, string Title, string Link);
