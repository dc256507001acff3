using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Obronix.AI.Services;

/// <summary>HTTP-клиенты программы и разбор сетевых ошибок.</summary>
public static class Net
{
    /// <summary>Общий клиент без прокси: системный прокси может вести на наш же узел.</summary>
    public static readonly HttpClient Direct = Make(TimeSpan.FromSeconds(30));

    public static HttpClient Make(TimeSpan timeout, IWebProxy? proxy = null) =>
        new(new SocketsHttpHandler { UseProxy = proxy != null, Proxy = proxy, ConnectTimeout = TimeSpan.FromSeconds(10) })
        {
            Timeout = timeout
        };

    /// <summary>Добавляет к тексту код сокета из цепочки исключений, например [сокет 10013 AccessDenied].</summary>
    public static string Tagged(Exception ex, string text)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (e is SocketException s) return $"{text} [сокет {s.ErrorCode} {s.SocketErrorCode}]";
        return text;
    }

    /// <summary>Windows запретила программе сокет (WSA 10013: брандмауэр или антивирус).</summary>
    public static bool Blocked(string? text) => text != null && text.Contains("10013", StringComparison.Ordinal);
}
