namespace Obronix.AI.Services;

/// <summary>Сведения о программе: версия, название, путь к exe и папка данных.</summary>
public static class AppInfo
{
    public const string Title = "OBRONIX AI";

    /// <summary>Версия сборки, например 2.0.0 (Updater разбирает её как Version).</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "OBRONIX AI.exe");

    /// <summary>Папка данных %LOCALAPPDATA%\OBRONIX AI – рядом с ней лежат профили окна Flow.</summary>
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Title);

    /// <summary>Файл в папке данных; папка создаётся при первом обращении.</summary>
    public static string Data(string name)
    {
        Directory.CreateDirectory(Dir);
        return Path.Combine(Dir, name);
    }
}
