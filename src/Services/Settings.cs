using System.Text.Json.Nodes;

namespace Obronix.AI.Services;

/// <summary>Настройки программы в settings.json в папке данных.</summary>
public static class Settings
{
    private static readonly object Gate = new();
    private static string PathName => AppInfo.Data("settings.json");

    /// <summary>Копия настроек: её можно читать и менять, файл от этого не меняется.</summary>
    public static JsonObject Snapshot()
    {
        lock (Gate) return JsonFile.Read(PathName);
    }

    public static void Set(string key, JsonNode? value) => Patch(o => o[key] = value);

    /// <summary>Перечитывает файл, применяет изменение и записывает – всё под одной блокировкой.</summary>
    public static void Patch(Action<JsonObject> patch)
    {
        lock (Gate)
        {
            var o = JsonFile.Read(PathName);
            patch(o);
            try { JsonFile.Write(PathName, o); }
            catch (Exception ex) { Log.Error("Не удалось сохранить settings.json", ex); }
        }
    }

    /// <summary>Пункт «Obronix.one DNS для программ без поддержки прокси».</summary>
    public static bool ObronixDns => JsonFile.Bool(Snapshot(), "obronixDns") == true;
    public static bool DevToolsProxy => JsonFile.Bool(Snapshot(), "devToolsProxy") == true;
    /// <summary>Автозапуск; по умолчанию выключен, уборка 1.x (Migration) включает его.</summary>
    public static bool AutoStart => JsonFile.Bool(Snapshot(), "autoStart2") == true;
}
