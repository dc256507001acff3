using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obronix.AI.Services;

/// <summary>Чтение и запись JSON-файлов программы и типизированные значения из объекта.</summary>
public static class JsonFile
{
    /// <summary>Объект из файла; нет файла или он испорчен – пустой объект.</summary>
    public static JsonObject Read(string path) => TryRead(path, out _) ?? new JsonObject();

    /// <summary>Объект из файла или null; existed говорит, был ли файл вообще.</summary>
    public static JsonObject? TryRead(string path, out bool existed)
    {
        existed = File.Exists(path);
        if (!existed) return null;
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch { return null; }
    }

    /// <summary>Пишет через временный файл, чтобы сбой не оставил половину файла.</summary>
    public static void Write(string path, JsonObject o)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, true);
    }

    private static JsonValueKind Kind(JsonObject o, string key) =>
        o[key] is JsonValue v ? v.GetValueKind() : JsonValueKind.Undefined;

    public static string? Str(JsonObject o, string key) =>
        Kind(o, key) == JsonValueKind.String ? o[key]!.GetValue<string>() : null;

    public static bool? Bool(JsonObject o, string key) => Kind(o, key) switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    public static double? Num(JsonObject o, string key) => Kind(o, key) == JsonValueKind.Number
        ? double.Parse(o[key]!.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture)
        : null;
}
