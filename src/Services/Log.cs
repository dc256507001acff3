using System.Text;
using System.Text.RegularExpressions;

namespace Obronix.AI.Services;

/// <summary>Журнал программы: log.txt в папке данных (кнопка «Логи» открывает эту папку).</summary>
public static class Log
{
    private static readonly object Gate = new();
    public static string FilePath => AppInfo.Data("log.txt");

    public static void Info(string text) => Write("INFO", text);
    public static void Warn(string text) => Write("WARN", text);
    public static void Error(string text, Exception? ex = null) => Write("ERROR", ex == null ? text : text + ": " + Chain(ex));

    private static void Write(string level, string text)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}{Environment.NewLine}";
        lock (Gate)
        {
            try { File.AppendAllText(FilePath, line, Encoding.UTF8); } catch { }
        }
    }

    /// <summary>Сообщения исключения и всех вложенных через « → ».</summary>
    public static string Chain(Exception ex)
    {
        var parts = new List<string>();
        for (var e = ex; e != null; e = e.InnerException) parts.Add($"{e.GetType().Name}: {e.Message}");
        return string.Join(" → ", parts);
    }

    private static readonly (Regex Re, string To)[] Secret =
    {
        (new(@"\b[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\b"), "<квитанция>"),
        (new(@"\b(live|test)_[A-Za-z0-9_-]{10,}"), "$1_***"),
        (new(@"(://[^:/\s@]+:)[^@\s]+@"), "$1***@"),
        (new(@"(Basic\s+)[A-Za-z0-9+/=]{8,}", RegexOptions.IgnoreCase), "$1***"),
    };

    /// <summary>Маскирует известные виды секретов: квитанции, ключи, пароли прокси, Basic-авторизацию.</summary>
    public static string Redact(string line)
    {
        foreach (var (re, to) in Secret) line = re.Replace(line, to);
        return line;
    }

    /// <summary>Последние n строк журнала.</summary>
    public static List<string> Tail(int n)
    {
        lock (Gate)
        {
            try { return File.ReadLines(FilePath).TakeLast(n).ToList(); }
            catch { return new List<string>(); }
        }
    }
}
