using System.Text.Json.Nodes;

namespace Obronix.AI.Services;

/// <summary>Для отчёта: что хранят настройки о Grok-боте (ключи grok*).</summary>
public static class GrokBot
{
    public static JsonObject StateJson() => new(Settings.Snapshot()
        .Where(kv => kv.Key.StartsWith("grok", StringComparison.OrdinalIgnoreCase))
        .Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone())));
}
