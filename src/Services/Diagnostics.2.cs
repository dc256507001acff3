using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Obronix.AI.Services;

public enum CheckStatus { Ok, Warn, Fail, Info }

public record CheckItem(string Name, CheckStatus Status, string Detail, string? Raw = null, bool ReportOnly = false);

public static class Diagnostics
{
    private const string ReportBuiltin = "https://functions.yandexcloud.net/REPORT_FUNCTION_ID";

    public static string ReportUrl
    {
        get
        {
            var v = JsonFile.Str(Settings.Snapshot(), "reportUrl");
            return v != null && ReportRe.IsMatch(v) ? v : ReportBuiltin;
        }
    }
    private static readonly Regex ReportRe = new(@"^https://(?:functions\.yandexcloud\.net/[a-z0-9]{20}|[a-z0-9-]{1,40}\.obronix\.one/[A-Za-z0-9_/-]{0,64})$");

    /// <summary>Адрес отчётов из конфигурационного файла. Только адреса из белого списка – иначе отчёты шли бы куда угодно.</summary>
    public static void UpdateReportUrl(JsonNode? v)
    {
        if (v is JsonValue jv && jv.TryGetValue<string>(out var u)
            && ReportRe.IsMatch(u) && u != JsonFile.Str(Settings.Snapshot(), "reportUrl"))
            Settings.Set("reportUrl", u);
    }

    // ---------------- проверки ----------------

    public static async Task<List<CheckItem>> Run(IProgress<string>? progress = null)
    {
        var res = new List<CheckItem>();
        void rw(string n, CheckStatus s, string d, string? raw = null, bool reportOnly = false)
            => res.Add(new CheckItem(n, s, d, raw, reportOnly));

        progress?.Report("Подписка и режим…");
        var access = License.HasAccess();
        rw("Подписка", access ? CheckStatus.Ok : CheckStatus.Fail, License.Describe());
        rw("Режим", Core.Mode == "paid" ? CheckStatus.Ok : CheckStatus.Warn,
           Core.Mode == "paid" ? "включён" : "выключен", "узел " + Nodes.Current.Id);

        progress?.Report("Квитанция…");
        if (access)
        {
            await Pass.Tick("проверка подключения", allowStale: true);
            var (health, text) = Pass.Summary();
            var perNode = string.Join("; ", Nodes.All.Select(n =>
                Pass.NodeStates.TryGetValue(n.Id, out var st) ? $"{n.Id}: {(st.Ok ? "ok" : "сбой")} {st.Code} {st.Error}" : n.Id + ": нет данных"));
            rw("Подтверждение доступа", health == Pass.Health.Ok ? CheckStatus.Ok : health == Pass.Health.Problem ? CheckStatus.Fail : CheckStatus.Warn, text,
               "отказ " + (Pass.Denied.Length > 0 ? Pass.Denied : "-") + "; " + perNode);
        }

        var node = Nodes.Current;

        progress?.Report("Серверы…");
        foreach (var n in Nodes.All)
        {
            var ms = await TcpPing(n.Ip, 8889);
            rw(Nodes.Label(n), ms >= 0 ? CheckStatus.Ok : CheckStatus.Fail,
               ms >= 0 ? $"отвечает за {ms} мс" : "не отвечает (сеть или провайдер не пускают)", n.Id + " " + n.Ip + ":8889");
        }

        // Доступ к сервисам проверяем через прокси сервера.
        if (access)
        {
            using var viaNode = Net.Make(TimeSpan.FromSeconds(15), new WebProxy("http://" + node.Ip + ":8889"));

            foreach (var (title, url) in new[] { ("ChatGPT", "https://chatgpt.com/cdn-cgi/trace"), ("Claude", "https://claude.ai/cdn-cgi/trace") })
            {
                progress?.Report(title + " через сервер…");
                var (code, body, err) = await Get(viaNode, url);
                var loc = Regex.Match(body, "(?m)^loc=([A-Z]{2})");
                var country = loc.Success ? loc.Groups[1].Value : null;
                rw(title, code == 200 && country != null && country != "RU" ? CheckStatus.Ok : CheckStatus.Fail,
                   code switch
                   {
                       200 => $"ответ 200, страна выхода {country ?? "?"}",
                       403 or 407 => $"ответ {code} – сервер не пустил",
                       _ => code > 0 ? $"ответ {code}" : Friendly(err)
                   }, $"через {node.Id} {node.Ip}:8889, код {code}" + (err != null ? ", " + err : ""));
            }

            // Gemini: 302 на страницу входа считаем проходом.
            progress?.Report("Gemini через сервер…");
            var (gCode, _, gErr) = await Get(viaNode, "https://gemini.google.com/app");
            var gOk = gCode == 200 || gCode == 302;
            rw("Gemini", gOk ? CheckStatus.Ok : CheckStatus.Fail,
               gCode > 0 ? $"ответ {gCode}" : Friendly(gErr),
               $"через {node.Id}, код {gCode}" + (gErr != null ? ", " + gErr : ""));
        }

        // ---------------- системный прокси ----------------

        progress?.Report("Настройки Windows…");
        var (inet, user, machine, policy, route) = await Task.Run(() => (
            SystemProxy.WinInet(), SystemProxy.WinHttp("user"), SystemProxy.WinHttp("machine"),
            SystemProxy.Policy(), SystemProxy.RouteFor("https://chatgpt.com/")));
        if (Core.Mode == "paid")
        {
            var pacOk = PacServer.Running && await PacServer.Verify(PacServer.LocalUrl);
            rw("Настройки прокси", pacOk ? CheckStatus.Ok : CheckStatus.Fail,
               pacOk ? "приложение их раздаёт" : "приложение не раздаёт настройки – перезапустите OBRONIX AI",
               $"локальный PAC на порту {PacServer.Port}");

            var routeOk = route.Contains(":8889") || route.Contains(":8888");
            rw("Маршрут ChatGPT в Windows", routeOk ? CheckStatus.Ok : CheckStatus.Fail,
               routeOk ? "через сервер Obronix.one" : "напрямую – прокси не действует, возможно, его перехватывает другая программа", route);
        }
        rw("Прокси Windows", CheckStatus.Info, "",
           $"WinINET {inet ?? "нет"}; WinHTTP пользователя {user ?? "нет"}, машины {machine ?? "нет"}; политика {policy?.ToString() ?? "нет"}", reportOnly: true);

        // ---------------- DNS ----------------
        progress?.Report("DNS…");
        if (Core.Mode == "paid" && Settings.ObronixDns)
        {
            string[] d;
            try { d = (await Dns.GetHostAddressesAsync("codex-cloud-backend.chatgpt.com")).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToArray(); }
            catch (Exception e) { d = new[] { "ошибка: " + e.Message }; }
            var viaApp = d.Any(a => Nodes.All.Any(n => n.Ip == a));
            rw("DNS для ChatGPT и Codex", viaApp ? CheckStatus.Ok : CheckStatus.Fail,
               viaApp ? "работает" : "имена OpenAI разрешаются мимо приложения – возможно, DNS перехватывает другая программа",
               "codex-cloud-backend.chatgpt.com → " + string.Join(" ", d));
        }
        else
            rw("DNS для ChatGPT и Codex", CheckStatus.Info, Settings.ObronixDns ? "включится вместе с режимом" : "пункт выключен");

        // ---------------- Antigravity ----------------
        var agNames = ObronixDns.V2Names();
        if (agNames.Count > 0)
        {
            progress?.Report("Antigravity…");
            if (Pass.AgState == "paid_only")
                rw("Antigravity", CheckStatus.Info, "работает по подписке – в пробный период недоступен");

            else if (Pass.AgState == "too_many")
                rw("Antigravity", CheckStatus.Warn, "подписка сейчас используется на слишком многих устройствах – на этом подключении Antigravity закрыт");

            else if (Core.Mode == "paid" && Settings.ObronixDns)
            {
                var (agSt, agDetail, agRaw) = await CheckAntigravity(agNames);

                // Свой прокси в HTTPS_PROXY без исключения в NO_PROXY не даёт Antigravity войти в аккаунт.
                var agProxy = Environment.GetEnvironmentVariable("HTTPS_PROXY", EnvironmentVariableTarget.User);
                if (agSt == CheckStatus.Ok && agProxy != null &&
                    !NoProxyCovers(Environment.GetEnvironmentVariable("NO_PROXY", EnvironmentVariableTarget.User), "daily-cloudcode-pa.googleapis.com"))
                {
                    var text = Settings.DevToolsProxy
                        ? "переменная HTTPS_PROXY без исключения для Antigravity – вход в аккаунт не пройдёт; перезапустите OBRONIX AI, потом Antigravity"
                        : "задан свой прокси в HTTPS_PROXY – добавьте daily-cloudcode-pa.googleapis.com и antigravity.google в переменную NO_PROXY и перезапустите Antigravity";
                    agRaw += "; NO_PROXY без daily-cloudcode-pa";
                    agDetail = text;
                    agSt = CheckStatus.Warn;
                }
                rw("Antigravity", agSt, agDetail, agRaw);
            }
            else
                rw("Antigravity", CheckStatus.Info, "работает при включённом режиме и пункте «Obronix.one DNS для программ без поддержки прокси»");
        }

        // ---------------- прочее ----------------
        var vpn = NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.OperationalStatus == OperationalStatus.Up &&
                        VpnHints.Any(h => (i.Description + " " + i.Name).Contains(h, StringComparison.OrdinalIgnoreCase)))
            .Select(i => i.Description).Distinct().ToList();

        rw("VPN и похожие программы", vpn.Count == 0 ? CheckStatus.Ok : CheckStatus.Warn,
           vpn.Count == 0 ? "не найдены" : "включены: " + string.Join(", ", vpn));

        var envProxy = Environment.GetEnvironmentVariable("HTTPS_PROXY", EnvironmentVariableTarget.User);
        if (envProxy != null && !envProxy.Contains(Nodes.Current.Ip) &&
            !Nodes.All.Any(n => envProxy.Contains(n.Ip))) // адрес любого нашего узла это наш переключатель, не чужая программа
            rw("Переменная HTTPS_PROXY", CheckStatus.Warn, "задан чужой прокси для программ");

        progress?.Report("Готово");
        return res;
    }

    /// <summary>Покрывает ли список NO_PROXY имя: «*», «.домен», «*.домен» или точное имя вместе с поддоменами.</summary>
    static bool NoProxyCovers(string? noProxy, string host)
    {
        var entries = (noProxy ?? "").Split(new[] { ',', ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        return entries.Select(e => e.Trim().ToLowerInvariant()).Any(e =>
            e == "*" ||
            (e.StartsWith("*.") || e.StartsWith('.') ? host.EndsWith(e.TrimStart('*')) : host == e || host.EndsWith("." + e)));
    }

    /// <summary>
    /// Проверяет, что имя Antigravity разрешается в адрес нашего сервера и тот принимает TLS для этого имени.
    /// </summary>
    static async Task<(CheckStatus St, string Detail, string? Raw)> CheckAntigravity(List<string> names)
    {
        var host = names.Contains("daily-cloudcode-pa.googleapis.com")
            ? "daily-cloudcode-pa.googleapis.com"
            : names.FirstOrDefault(n => !n.StartsWith('.')) ?? "antigravity.google";
        string[] ips;
        try { ips = (await Dns.GetHostAddressesAsync(host)).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToArray(); }
        catch (Exception e) { return (CheckStatus.Warn, "имя не разрешается – перезапустите OBRONIX AI", host + ": " + e.Message); }

        var ip = ips.FirstOrDefault(a => Nodes.All.Any(n => n.Ip == a));
        if (ip == null)
            return (CheckStatus.Warn, "имя разрешается мимо приложения – возможно, DNS перехватывает другая программа", host + " → " + string.Join(" ", ips));

        // TLS-рукопожатие показывает, что сервер принимает это имя.
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Parse(ip), 443, cts.Token);
            using var ssl = new System.Net.Security.SslStream(tcp.GetStream());
            await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
            return (CheckStatus.Ok, "доступ есть", $"{host} → {ip}, TLS {ssl.SslProtocol}");
        }
        catch (Exception e) { return (CheckStatus.Warn, "сервер пока не подтвердил доступ – подождите пару минут или перезапустите OBRONIX AI", $"{host} → {ip}: {e.GetType().Name} {e.Message}"); }
    }

    static async Task<int> TcpPing(string ip, int port)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            using var cts = new CancellationTokenSource(3000);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await s.ConnectAsync(IPAddress.Parse(ip), port, cts.Token);
            return (int)sw.ElapsedMilliseconds;
        }
        catch { return -1; }
    }

    static async Task<(int Code, string Body, string? Error)> Get(HttpClient c, string url)
    {
        try
        {
            using var resp = await c.GetAsync(url);
            var body = await resp.Content.ReadAsStringAsync();
            return ((int)resp.StatusCode, body.Length > 4000 ? body[..4000] : body, null);
        }
        catch (HttpRequestException e) { return (0, "", e.HttpRequestError + ": " + e.Message); }
        catch (TaskCanceledException) { return (0, "", "нет ответа за 15 с"); }
        catch (Exception e) { return (0, "", e.Message); }
    }

    static string Friendly(string? err)
    {
        if (err == null) return "нет ответа";
        if (err.Contains("нет ответа", StringComparison.Ordinal) || err.Contains("timed out", StringComparison.OrdinalIgnoreCase)) return "сервер не ответил вовремя";
        if (err.Contains("refused", StringComparison.OrdinalIgnoreCase) || err.Contains("отверг", StringComparison.OrdinalIgnoreCase)) return "соединение отклонено";
        if (err.Contains("reset", StringComparison.OrdinalIgnoreCase) || err.Contains("разорвал", StringComparison.OrdinalIgnoreCase)) return "соединение сброшено";
        if (err.Contains("SSL", StringComparison.OrdinalIgnoreCase) || err.Contains("certificate", StringComparison.OrdinalIgnoreCase)) return "ошибка защищённого соединения";
        if (err.Contains("ProxyTunnel", StringComparison.OrdinalIgnoreCase) || err.Contains("407", StringComparison.Ordinal)) return "сервер не пустил";
        return "нет связи";
    }

    static readonly string[] VpnHints =
    {
        "wintun", "wireguard", "tap-windows", "tap-", "openvpn", "amnezia", "outline", "proton",
        "nord", "hiddify", "v2ray", "xray", "sing-box", "singbox", "clash", "mihomo", "nekobox", "happ",
        "kaspersky", "adguard", "warp", "cloudflare", "zerotier", "tailscale", "radmin", "hamachi",
        "softether", "forti", "cisco", "anyconnect", "pangp", "vpn"
    };

    // ---------------- отчёт ----------------

    static string OsText()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var name = $"{k?.GetValue("ProductName")}";
            if (Environment.OSVersion.Version.Build >= 22000) name = name.Replace("Windows 10", "Windows 11"); // меняется только надпись
            return $"{name} {k?.GetValue("DisplayVersion")} ({Environment.OSVersion.Version.Build}.{k?.GetValue("UBR")}), {RuntimeInformation.OSArchitecture}";
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    static readonly Regex EmailRe = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");

    static string Clean(string line)
    {
        line = EmailRe.Replace(line, "<почта>");
        line = Regex.Replace(line, "\"confirmation_url\":\"[^\"]*\"", "\"confirmation_url\":\"…\"");
        line = Log.Redact(line);
        return line.Length > 400 ? line[..400] + "…" : line;
    }

    public static JsonObject BuildReport(List<CheckItem> checks, string comment)
    {
        var arr = new JsonArray();
        foreach (var c in checks)
            arr.Add(new JsonObject { ["name"] = c.Name, ["status"] = c.Status.ToString().ToLowerInvariant(), ["detail"] = c.Detail, ["raw"] = c.Raw });

        var payments = new JsonArray(License.PassPayments().Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());

        var arr_log = new JsonArray(Log.Tail(120).Select(l => (JsonNode?)JsonValue.Create(Clean(l))).ToArray());

        return new JsonObject
        {
            ["v"] = 1,
            ["app"] = AppInfo.Version + (License.TrialPromo > 0 ? "-trial30" : ""),
            ["os"] = OsText(),
            ["at"] = License.Iso(DateTime.UtcNow),
            ["comment"] = comment.Length > 2000 ? comment[..2000] : comment,
            ["mode"] = Core.Mode,
            ["node"] = Nodes.Current.Id,
            ["license"] = License.Describe(),
            ["clientId"] = License.ClientId(),
            ["payments"] = payments,
            ["pass"] = Pass.StateJson(),
            ["obronixDns"] = ObronixDns.StateJson(),
            ["devTools"] = DevTools.StateJson(),
            ["checks"] = arr,
            ["log"] = arr_log
        };
    }

    public static async Task<(bool Ok, string Message)> Send(JsonObject report)
    {
        var url = ReportUrl;
        if (url.Length == 0)
            return (false, "Отправка отчётов пока не настроена. Нажмите «Скопировать» и пришлите текст в комментарии.");
        try
        {
            using var content = new StringContent(report.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await Net.Direct.PostAsync(url, content);
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject;
            if (resp.IsSuccessStatusCode && (json != null ? JsonFile.Str(json, "id") : null) is { } id)
            {
                Log.Info($"Отчёт отправлен, номер {id}");
                return (true, id);
            }
            var reason = json != null ? JsonFile.Str(json, "reason") : null;
            var m = reason == "too_many"
                ? "слишком много отчётов подряд – попробуйте через час"
                : reason ?? $"код {(int)resp.StatusCode}";
            Log.Warn("Отчёт не отправлен: " + m);
            return (false, "Отчёт не отправлен: " + m);
        }
        catch (Exception e)
        {
            Log.Error("Отчёт не отправлен", e);
            return (false, "Отчёт не отправлен: нет связи с сервером. Нажмите «Скопировать» и пришлите текст в комментарии.");
        }
    }

    public static string AsText(List<CheckItem> checks)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"OBRONIX AI {AppInfo.Version}, {OsText()}");
        sb.AppendLine($"Режим: {(Core.Mode == "paid" ? "включён" : "выключен")}, {License.Describe()}");
        foreach (var c in checks.Where(c => !c.ReportOnly))
            sb.AppendLine($"{(c.Status == CheckStatus.Ok ? "✓" : c.Status == CheckStatus.Warn ? "!" : c.Status == CheckStatus.Fail ? "✗" : "·")} {c.Name}: {c.Detail}");
        return sb.ToString();
    }
}
