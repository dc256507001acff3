using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Obronix.AI.Services;

/// <summary>
/// «Obronix.one DNS для программ без поддержки прокси»: правила NRPT Windows с комментарием
/// «OBRONIX AI». Имена OpenAI разрешаются DNS узлов (codex-cloud-backend.chatgpt.com получает адрес
/// узла), имена Antigravity из сводки узлов (nrpt2) – тоже, пока Antigravity разрешён.
/// Правила стоят только при включённом пункте и платном режиме.
/// </summary>
public static class ObronixDns
{
    private const string Comment = "OBRONIX AI";
    private static readonly string[] OpenAiNames = [".chatgpt.com", ".openai.com"];
    private static readonly Regex NameRe = new(@"^\.?(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$");
    private static readonly SemaphoreSlim Queue = new(1, 1);

    public static bool Applied => JsonFile.Bool(Settings.Snapshot(), "obronixDnsApplied") == true;

    /// <summary>Строки массива JSON; не массив – пусто, не строки пропускаются.</summary>
    private static IEnumerable<string> Strings(JsonNode? node) =>
        node is JsonArray a ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>() : [];
    private static List<string> Stored(string key) => Strings(Settings.Snapshot()[key]).ToList();

    /// <summary>Имена OpenAI: встроенные и добавленные сводкой узлов (nrpt).</summary>
    private static List<string> Names() => OpenAiNames.Concat(Stored("nrptExtra")).Distinct().ToList();
    /// <summary>Имена Antigravity из сводки узлов (nrpt2).</summary>
    public static List<string> V2Names() => Stored("nrptV2");
    public static List<string> ActiveV2Names() => Pass.AgAllowed ? V2Names() : [];

    /// <summary>DNS-серверы Obronix.one из сводки узлов, а без неё – адреса узлов.</summary>
    public static List<string> Servers() => Stored("dnsServers") is { Count: > 0 } s ? s : Nodes.All.Select(n => n.Ip).ToList();
    /// <summary>Для имён OpenAI первым идёт текущий узел: его адрес и вернёт DNS.</summary>
    public static List<string> OpenAiServers() => new[] { Nodes.Current.Ip }.Concat(Servers()).Distinct().ToList();

    private static bool IsIpv4(string s) => IPAddress.TryParse(s, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && s.Count(c => c == '.') == 3;

    public static void UpdateExtraNames(JsonNode? v, string reason) => Update("nrptExtra", v, reason, n => NameRe.IsMatch(n));
    public static void UpdateV2Names(JsonNode? v, string reason) => Update("nrptV2", v, reason, n => NameRe.IsMatch(n));
    public static void UpdateServers(JsonNode? v, string reason) => Update("dnsServers", v, reason, IsIpv4);

    /// <summary>Берёт из сводки только проверенные значения; при изменении, пока правила стоят, переписывает их.</summary>
    private static void Update(string key, JsonNode? v, string reason, Func<string, bool> valid)
    {
        if (v is not JsonArray) return;
        var got = Strings(v).Select(s => s.Trim().ToLowerInvariant()).Where(valid).Distinct().ToList();
        if (got.SequenceEqual(Stored(key))) return;
        Settings.Set(key, new JsonArray(got.Select(s => (JsonNode?)s).ToArray()));
        Log.Info($"Obronix.one DNS ({reason}): {key} = {string.Join(",", got)}");
        if (Applied) _ = Sync("сводка узлов");
    }

    /// <summary>Правила, которые должны стоять: пространства имён → серверы.</summary>
    private static List<(List<string> Names, List<string> Servers)> Rules()
    {
        var rules = new List<(List<string>, List<string>)> { (Names(), OpenAiServers()) };
        if (ActiveV2Names() is { Count: > 0 } v2) rules.Add((v2, Servers()));
        return rules;
    }

    private static string Quote(IEnumerable<string> items) => string.Join(",", items.Select(s => "'" + s + "'"));

    /// <summary>Снимает свои правила и ставит заданные через командлеты DnsClient, затем чистит кэш DNS.</summary>
    private static ProcResult Apply(List<(List<string> Names, List<string> Servers)> rules)
    {
        var script = $"$ErrorActionPreference='Stop'; Get-DnsClientNrptRule | Where-Object {{ $_.Comment -eq '{Comment}' }} | Remove-DnsClientNrptRule -Force; "
            + string.Concat(rules.Select(r => $"Add-DnsClientNrptRule -Namespace {Quote(r.Names)} -NameServers {Quote(r.Servers)} -Comment '{Comment}' | Out-Null; "))
            + "Clear-DnsClientCache";
        return Proc.Run(Proc.Sys(@"WindowsPowerShell\v1.0\powershell.exe"), $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{script}\"", 60000);
    }

    /// <summary>
    /// Приводит правила в соответствие с настройкой и режимом (аргумент, иначе Core.Mode).
    /// Синхронизации выполняются по очереди; флаг obronixDnsApplied пишется только после успеха.
    /// </summary>
    public static async Task Sync(string reason, string? mode = null)
    {
        await Queue.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                bool want = Settings.ObronixDns && (mode ?? Core.Mode) == "paid";
                var rules = want ? Rules() : [];
                var key = string.Join(";", rules.Select(r => string.Join(",", r.Names) + ">" + string.Join(",", r.Servers)));
                if (want == Applied && key == (JsonFile.Str(Settings.Snapshot(), "obronixDnsRules") ?? "")) return;
                Log.Info($"Obronix.one DNS: {(want ? "ставим правила NRPT " + key : "снимаем правила NRPT")} ({reason})");
                var r = Apply(rules);
                if (r.Code != 0) { Log.Error("Obronix.one DNS: правила NRPT не изменены: " + r.Text); return; }
                Settings.Patch(o => { o["obronixDnsApplied"] = want; o["obronixDnsRules"] = key; });
            });
        }
        finally { Queue.Release(); }
    }

    public static JsonObject StateJson()
    {
        var (rules, policy) = DnsProbe.NrptRules(Comment);
        return new JsonObject
        {
            ["enabled"] = Settings.ObronixDns,
            ["applied"] = Applied,
            ["names"] = string.Join(",", Names()),
            ["v2Names"] = string.Join(",", V2Names()),
            ["v2Active"] = ActiveV2Names().Count > 0,
            ["servers"] = string.Join(",", Servers()),
            ["openAiServers"] = string.Join(",", OpenAiServers()),
            ["rules"] = rules,
            ["policyRules"] = policy,
        };
    }
}
