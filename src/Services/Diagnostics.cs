/*
 * Runs an ordered series of connection checks and turns each finding into a CheckItem row. It then
 * renders those rows either as a short text summary or as a JSON report that can be posted to a
 * report endpoint. Run covers, in order: subscription, proxy-node reachability, requests through
 * the current node, Windows proxy settings, DNS rules, Antigravity reachability, VPN adapters and
 * the HTTPS_PROXY variable. Most of these checks depend on license access or on Core.Mode being
 * "paid". WhyBypass and CheckAntigravity trace DNS failures step by step, while Get and Friendly
 * turn HTTP outcomes into codes and short reasons. BuildReport gathers app state, all rows and a
 * masked log tail; Send posts it, and AsText shortens it for copying.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Obronix.AI.Services;

public static class Diagnostics
{
    /// <summary>
    /// Fallback endpoint, used whenever settings hold no URL that passes ReportRe.
    /// </summary>
    private const string ReportBuiltin = "https://functions.yandexcloud.net/FUNCTION_ID_PLACEHOLDER";
    public static string ReportUrl
    {
        get
        {
            // Reads a fresh settings snapshot on every access, so a URL stored by UpdateReportUrl
            // takes effect on the next send. A stored value that fails ReportRe is ignored.
            var u = JsonFile.Str(Settings.Snapshot(), "reportUrl");
            return u != null && ReportRe.IsMatch(u) ? u : ReportBuiltin;
        }
    }

    // Routes returned by the server must stay where it says: only a report endpoint of the yandex function or of our own *.obronix.one is accepted.
    public static void UpdateReportUrl(JsonNode? v) { if (v is JsonValue j && j.TryGetValue<string>(out var s) && ReportRe.IsMatch(s) && s != JsonFile.Str(Settings.Snapshot(), "reportUrl")) Settings.Set("reportUrl", s); }
    /// <summary>
    /// Anchored at both ends and https-only. It accepts either the cloud-function path with exactly
    /// 20 lowercase letters or digits, or one 1–40 character label of lowercase letters, digits and
    /// hyphens under the vendor's domain, followed by a path of up to 64 letters, digits,
    /// underscores, slashes or hyphens. A query string, a port or a second subdomain level can
    /// never match.
    /// </summary>
    private static readonly Regex ReportRe = new(@"^https://(?:functions\.yandexcloud\.net/[a-z0-9]{20}|[a-z0-9-]{1,40}\.obronix\.one/[A-Za-z0-9_/-]{0,64})$");
    private static readonly Regex EmailRe = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");

    /// <summary>
    /// Stages run strictly one after another and append rows in that order, which is the order
    /// shown to the user and in the report. The network helpers return their errors as values, so a
    /// failing probe still yields a row instead of stopping the run.
    /// </summary>
    public static async Task<List<CheckItem>> Run(IProgress<string>? progress = null)
    {
        var res = new List<CheckItem>();
        // Every row goes through this helper. Raw holds the technical detail for the report, and
        // reportOnly rows are left out of AsText.
        void Add(string n, CheckStatus s, string d, string? raw = null, bool reportOnly = false) => res.Add(new(n, s, d, raw, reportOnly));

        progress?.Report("Подписка и режим…");
        var access = License.HasAccess();
        // Access can be true while the server's denial says the trial was already used on this
        // machine. That case is forced to Fail with its own wording, and the usual license
        // description moves to raw.
        if (access && !License.IsPaid() && Pass.Denied == "trial_used") Add("Подписка", CheckStatus.Fail, "пробный период на этом компьютере уже использован (счётчик программы этого не учитывает) – нужна подписка", License.Describe());
        else Add("Подписка", access ? CheckStatus.Ok : CheckStatus.Fail, License.Describe());
        Add("Режим", Core.Mode == "paid" ? CheckStatus.Ok : CheckStatus.Warn, Core.Mode == "paid" ? "включён" : "выключен", "узел " + Nodes.Current.Id);

        progress?.Report("Квитанция…");
        if (access)
        {
            // Tick is awaited first, so Summary and NodeStates are read only after it has
            // finished.
            await Pass.Tick("проверка подключения", true);
            var (pass, passSum) = Pass.Summary();
            // One entry per known node; FailRun is appended only when positive. Example: a node
            // whose last state failed three times in a row reads "<id>: сбой <code> <error> (3
            // подряд)". A node with no recorded state reads "нет данных".
            var perNode = string.Join("; ", Nodes.All.Select(n => Pass.NodeStates.TryGetValue(n.Id, out var st)
                ? $"{n.Id}: {(st.Ok ? "ok" : "сбой")} {st.Code} {st.Error}{(Pass.FailRun(n.Id) > 0 ? $" ({Pass.FailRun(n.Id)} подряд)" : "")}"
                : n.Id + ": нет данных"));
            // Health.Ok maps to Ok and Problem to Fail; any other value becomes Warn. Raw starts
            // with the denial reason, or "-" when Pass.Denied is empty.
            Add("Подтверждение доступа", pass == Pass.Health.Ok ? CheckStatus.Ok : pass == Pass.Health.Problem ? CheckStatus.Fail : CheckStatus.Warn,
                passSum, "отказ " + (Pass.Denied.Length > 0 ? Pass.Denied : "-") + "; " + perNode);
        }

        var node = Nodes.Current;
        progress?.Report("Серверы…");
        foreach (var n in Nodes.All)
        {
            // TcpPing returns elapsed milliseconds, -2 when Windows denies the socket, and -1 on
            // any other failure. Every node is probed on the same port the HTTP proxy below uses,
            // and -2 also adds the socket error number to raw.
            var ms = await TcpPing(n.Ip, 8889);
            Add(Nodes.Label(n), ms >= 0 ? CheckStatus.Ok : CheckStatus.Fail,
                ms >= 0 ? $"отвечает за {ms} мс"
                : ms == -2 ? "соединение запрещено на этом компьютере – проверьте брандмауэр и антивирус"
                : "не отвечает (сеть или провайдер не пускают)",
                $"{n.Id} {n.Ip}:8889" + (ms == -2 ? " [10013]" : ""));
        }
        if (access)
        {
            // A single client through the current node's HTTP proxy serves the ChatGPT, Claude and
            // Gemini requests. Its 15 s timeout is the one named in Get's cancellation text.
            using var viaNode = Net.Make(TimeSpan.FromSeconds(15), new WebProxy("http://" + node.Ip + ":8889"));
            foreach (var (name, url) in new[] { ("ChatGPT", "https://chatgpt.com/cdn-cgi/trace"), ("Claude", "https://claude.ai/cdn-cgi/trace") })
            {
                progress?.Report(name + " через сервер…");
                var (code, body, curErr) = await Get(viaNode, url);
                // The trace body is plain key=value lines; the multiline regex takes the
                // two-letter code after "loc=". Example: a 200 with loc=DE is Ok, while a 200 with
                // loc=RU or with no loc line is Fail even though the service answered.
                var loc = Regex.Match(body, @"(?m)^loc=([A-Z]{2})");
                var country = loc.Success ? loc.Groups[1].Value : null;
                // Detail takes the first matching case. A 200 shows the exit country, 403 or 407
                // reads as the proxy refusing, any other positive code is shown as is, and code 0
                // falls back to Friendly's wording for the error.
                Add(name, code == 200 && country != null && country != "RU" ? CheckStatus.Ok : CheckStatus.Fail,
                    code == 200 ? "ответ 200, страна выхода " + (country ?? "?")
                    : code is 403 or 407 ? $"ответ {code} – сервер не пустил"
                    : code > 0 ? $"ответ {code}" : Friendly(curErr),
                    $"через {node.Id} {node.Ip}:8889, код {code}" + (curErr != null ? ", " + curErr : ""));
            }
            progress?.Report("Gemini через сервер…");
            var (gem, _, gemErr) = await Get(viaNode, "https://gemini.google.com/app");
            // A redirect counts as reachable here, so 302 passes alongside 200; the body is not
            // inspected.
            var geminiOk = gem is 200 or 302;
            Add("Gemini", geminiOk ? CheckStatus.Ok : CheckStatus.Fail, gem > 0 ? $"ответ {gem}" : Friendly(gemErr), $"через {node.Id}, код {gem}" + (gemErr != null ? ", " + gemErr : ""));
            progress?.Report("Google Flow через сервер…");
            // The Flow probe uses the node FlowWindow picks, which can differ from the current
            // node. That node's id is also the key for the Google summary written to raw.
            var flowNode = FlowWindow.PickNodeQuiet();
            var (flowOk, flowPlace, flowMs) = await FlowWindow.Probe(flowNode);
            var flowState = FlowWindow.StateJson();
            var browser = FlowWindow.Chosen();
            // PolicyProblem is asked only when a browser was chosen. A missing browser shows
            // "браузер НЕ НАЙДЕН" in raw, but the status depends on flowOk alone.
            var policy = browser == null ? null : FlowWindow.PolicyProblem(browser);
            Add("Google Flow", flowOk ? CheckStatus.Ok : CheckStatus.Fail, flowPlace,
                $"{flowMs}; окно: {browser?.Name ?? "браузер НЕ НАЙДЕН"}{(policy != null ? " (в политиках " + policy + ")" : "")}, "
                + $"найдены: {string.Join(",", FlowWindow.Browsers(false).Select(b => b.Id))}, профиль {((bool?)flowState["profile"] == true ? "есть" : "нет")}, "
                + $"узел окна {flowState["flowNode"]?.ToString() ?? "-"}, последнее открытие {flowState["lastResult"]?.ToString() ?? "-"}; "
                + $"Google по сводке узла: {(Nodes.Google.TryGetValue(flowNode.Id, out var gi) ? $"{gi.Place} {gi.State} {gi.At.ToLocalTime():dd.MM HH:mm}" : "нет данных")}");
        }

        progress?.Report("Настройки Windows…");
        // The seven synchronous Windows proxy readers run together on a thread-pool thread. Their
        // results feed the paid-mode rows, the report-only row and the foreign-proxy check.
        var (inet, user, machine, proxyPolicy, route, hklm, bc) = await Task.Run(() =>
            (SystemProxy.WinInet(), SystemProxy.WinHttp("user"), SystemProxy.WinHttp("machine"), SystemProxy.Policy(), SystemProxy.RouteFor("https://chatgpt.com/"), SystemProxy.HklmAutoConfig(), SystemProxy.BrowserConfig()));
        // bc is null when Windows returned nothing. Otherwise the text lists PAC, proxy and
        // auto-detect, writing "нет" for each missing value.
        string bcRaw = bc is not { } b ? "Windows не отдала настройки браузеров"
            : $"Windows отдаёт браузерам: PAC {b.Pac ?? "нет"}, прокси {b.Proxy ?? "нет"}, автоопределение {(b.Auto ? "да" : "нет")}";

        bool browsersOurs;
        // Route, PAC and browser rows are added only while the mode is on.
        if (Core.Mode == "paid")
        {
            // The route text counts as passing through a node when it names either proxy port.
            var routeOk = route.Contains(":8889") || route.Contains(":8888");
            browsersOurs = bc is { } bb && Nodes.IsOurPacUrl(bb.Pac);
            // Probe is called only when the PAC server is running. Otherwise an error text is
            // supplied here, so localSummary still explains the failure.
            var (local, localErr) = PacServer.Running ? await PacServer.Probe(PacServer.LocalUrl) : (false, "сервер PAC не запущен");
            var localSummary = $"локальный PAC на порту {PacServer.Port}{(local ? "" : ": " + localErr)}";
            // Order decides the row. A working local PAC wins, and a stopped server is always
            // Fail. A running but silent server is a Warn only when traffic still reaches a node
            // and browsers still get the app's PAC.
            if (local) Add("Настройки прокси", CheckStatus.Ok, "приложение их раздаёт", localSummary);
            else if (!PacServer.Running) Add("Настройки прокси", CheckStatus.Fail, "приложение не раздаёт настройки – перезапустите OBRONIX AI", localSummary);
            else if (routeOk && browsersOurs) Add("Настройки прокси", CheckStatus.Warn, "работают через сервер: локальный файл настроек приложения не отвечает", localSummary);
            else Add("Настройки прокси", CheckStatus.Fail, "локальный файл настроек приложения не отвечает", localSummary);
            Add("Маршрут ChatGPT в Windows", routeOk ? CheckStatus.Ok : CheckStatus.Fail, routeOk ? "через сервер Obronix.one" : "напрямую – прокси не действует, возможно, его перехватывает другая программа", route);
            // No data from Windows gives a Warn, and a PAC that Nodes.IsOurPacUrl rejects gives
            // Fail. When browsers get the right PAC but the user's WinINET value differs, the row
            // is a Warn that adds that value to raw.
            if (bc is null) Add("Прокси для браузеров", CheckStatus.Warn, "Windows не отдала настройки – не проверено", bcRaw);
            else if (!browsersOurs) Add("Прокси для браузеров", CheckStatus.Fail, "браузеры идут мимо OBRONIX AI: настройки прокси Windows заменила другая программа", bcRaw);
            else if (!Nodes.IsOurPacUrl(inet)) Add("Прокси для браузеров", CheckStatus.Warn, "через OBRONIX AI, но настройки прокси Windows меняет другая программа", bcRaw + "; WinINET пользователя " + (inet ?? "нет"));
            else Add("Прокси для браузеров", CheckStatus.Ok, "через OBRONIX AI", bcRaw);
        }
        // Added even with the mode off, so the report always carries every raw proxy reading.
        // reportOnly keeps this row out of the copied text.
        Add("Прокси Windows", CheckStatus.Info, "", $"WinINET {inet ?? "нет"}; WinHTTP пользователя {user ?? "нет"}, машины {machine ?? "нет"}; HKLM {hklm ?? "нет"}; политика {proxyPolicy?.ToString() ?? "нет"}; {bcRaw}", reportOnly: true);

        // With the mode on, the live settings are the app's own, so the value saved as
        // machinePacBefore is tested instead. With the mode off, the machine, user and WinINET
        // values are tested in that order, and the first foreign one is reported.
        var foreign = Core.Mode == "paid"
            ? (JsonFile.Str(Settings.Snapshot(), "machinePacBefore") is { } mb && IsForeignPac(mb) ? mb : null)
            : new[] { machine, user, inet }.FirstOrDefault(IsForeignPac);
        if (foreign != null) Add("Другая программа с прокси", CheckStatus.Warn,
            Core.Mode == "paid"
                ? "до включения OBRONIX AI прокси Windows настраивала другая программа. Пока режим включён, её настройки заменены, но если она сама перехватывает соединения (VPN, обход блокировок), часть сервисов может идти мимо OBRONIX AI"
                : "прокси Windows сейчас настраивает другая программа",
            (Core.Mode == "paid" ? "до включения: " : "сейчас: ") + foreign);

        progress?.Report("DNS…");
        if (Core.Mode == "paid" && Settings.ObronixDns)
        {
            // browsersOurs is reused here as a flag. It stays true when the lookup returns,
            // becomes false when it throws, and only chooses the wording of the failure row.
            browsersOurs = true;
            string[] got;
            // Only IPv4 answers are kept, as text. A failed lookup becomes one entry, "ошибка: …",
            // which can never equal a node IP.
            try { got = (await Dns.GetHostAddressesAsync("codex-cloud-backend.chatgpt.com")).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToArray(); }
            catch (Exception dns) { got = new[] { "ошибка: " + dns.Message }; browsersOurs = false; }
            // Success needs at least one answer equal to a node IP. For example, answers A and B
            // pass when B is a node address.
            var ours = got.Any(a => Nodes.All.Any(n => n.Ip == a));
            var dnsDetail = "codex-cloud-backend.chatgpt.com → " + string.Join(" ", got);
            // One lookup cannot say where the chain broke – hosts, the rule, the server or the network in between.
            if (ours) Add("DNS для ChatGPT и Codex", CheckStatus.Ok, "работает", dnsDetail);
            else
            {
                // The answers already received are passed along so that WhyBypass can spot a local
                // address among them.
                var (place, ns) = await WhyBypass("codex-cloud-backend.chatgpt.com", ObronixDns.OpenAiServers(), got);
                Add("DNS для ChatGPT и Codex", CheckStatus.Fail,
                    (browsersOurs ? "имена OpenAI разрешаются мимо приложения: " : "имена OpenAI не разрешаются: ") + place,
                    dnsDetail + "; " + ns);
            }
        }
        else Add("DNS для ChatGPT и Codex", CheckStatus.Info, Settings.ObronixDns ? "включится вместе с режимом" : "пункт выключен");

        // Antigravity ignores the system proxy – it connects by its own APIs, so it keeps working
        // only because these names are in the DNS. Show whether that still holds.
        var names = ObronixDns.V2Names();
        // No Antigravity row at all is added when ObronixDns.V2Names returns no names.
        if (names.Count > 0)
        {
            progress?.Report("Antigravity…");
            // Server-side states are checked first and in this order, so a paid-only, denied or
            // too-many state is shown without any network probe. Only the mode-plus-DNS case runs
            // CheckAntigravity.
            if (Pass.AgState == "paid_only") Add("Antigravity", CheckStatus.Info, "работает по подписке – в пробный период недоступен");
            else if (!License.IsPaid() && (Pass.Denied == "trial_used" || Pass.Denied == "expired")) Add("Antigravity", CheckStatus.Warn, Pass.Denied == "trial_used" ? "недоступен: пробный период на этом компьютере уже использован – нужна подписка" : "недоступен: подписка закончилась – продлите её");
            else if (Pass.AgState == "too_many") Add("Antigravity", CheckStatus.Warn, "подписка сейчас используется на слишком многих устройствах – на этом подключении Antigravity закрыт");
            else if (Core.Mode == "paid" && Settings.ObronixDns)
            {
                var (agSt, agDetail, agRaw) = await CheckAntigravity(names);
                var httpsProxy = Environment.GetEnvironmentVariable("HTTPS_PROXY", EnvironmentVariableTarget.User);
                // The proxy is inherited at process start. When OBRONIX AI has set it itself, an already open
                // Antigravity holds the old copy with an empty exception list – only a restart picks it up.
                if (agSt == CheckStatus.Ok && httpsProxy != null && !NoProxyCovers(Environment.GetEnvironmentVariable("NO_PROXY", EnvironmentVariableTarget.User), "daily-cloudcode-pa.googleapis.com"))
                {
                    // Only an Ok result is downgraded. With DevToolsProxy on, the advice is to
                    // restart the app and then Antigravity; otherwise it is to add both names to
                    // NO_PROXY.
                    var d = Settings.DevToolsProxy
                        ? "переменная HTTPS_PROXY без исключения для Antigravity – вход в аккаунт не пройдёт; перезапустите OBRONIX AI, потом Antigravity"
                        : "задан свой прокси в HTTPS_PROXY – добавьте daily-cloudcode-pa.googleapis.com и antigravity.google в переменную NO_PROXY и перезапустите Antigravity";
                    agRaw += "; NO_PROXY без daily-cloudcode-pa";
                    (agDetail, agSt) = (d, CheckStatus.Warn);
                }
                Add("Antigravity", agSt, agDetail, agRaw);
            }
            else Add("Antigravity", CheckStatus.Info, "работает при включённом режиме и пункте «Obronix.one DNS для программ без поддержки прокси»");
        }

        // An adapter counts when it is up and its description or name contains any VpnHints entry,
        // ignoring case. Distinct merges adapters that share one description.
        var vpn = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up
            && VpnHints.Any(h => (i.Description + " " + i.Name).Contains(h, StringComparison.OrdinalIgnoreCase))).Select(i => i.Description).Distinct().ToList();
        Add("VPN и похожие программы", vpn.Count == 0 ? CheckStatus.Ok : CheckStatus.Warn, vpn.Count == 0 ? "не найдены" : "включены: " + string.Join(", ", vpn));

        var env = Environment.GetEnvironmentVariable("HTTPS_PROXY", EnvironmentVariableTarget.User);
        // A user-level HTTPS_PROXY is flagged only when it mentions no node IP at all. A value
        // pointing at any node, even one other than the current node, passes.
        if (env != null && !env.Contains(Nodes.Current.Ip) && !Nodes.All.Any(n => env.Contains(n.Ip))) Add("Переменная HTTPS_PROXY", CheckStatus.Warn, "задан чужой прокси для программ");

        progress?.Report("Готово");
        return res;
    }

    /// <summary>
    /// Empty or whitespace values are not foreign. Neither is anything Nodes.IsOurPacUrl accepts, a
    /// proxy_free.pac URL, or any value containing the vendor's domain; the Contains checks ignore
    /// case.
    /// </summary>
    private static bool IsForeignPac(string? v) => !string.IsNullOrWhiteSpace(v) && !Nodes.IsOurPacUrl(v) && !v!.Contains("proxy_free.pac", StringComparison.OrdinalIgnoreCase) && !v.Contains("obronix.one", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entries are split on commas, spaces, semicolons and tabs and lowercased, while host is
    /// compared as given. "*" covers everything, "*.x" and ".x" cover only subdomains, and a bare
    /// "x" covers x and its subdomains. Example for daily-cloudcode-pa.googleapis.com:
    /// ".googleapis.com", "*.googleapis.com" and "googleapis.com" all cover it, but
    /// "cloudcode-pa.googleapis.com" does not.
    /// </summary>
    private static bool NoProxyCovers(string? noProxy, string host) => (noProxy ?? "").Split(new[] { ',', ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(e => e.Trim().ToLowerInvariant()).Any(e => e == "*" || (e.StartsWith("*.") || e.StartsWith('.') ? host.EndsWith(e.TrimStart('*')) : host == e || host.EndsWith("." + e)));

    // The HTTP proxy is bypassed; this confirms that the service answers on the addresses Obronix.one
    // gave out – no data is sent to it.
    private static async Task<(CheckStatus Status, string Detail, string Raw)> CheckAntigravity(List<string> names)
    {
        // Prefers daily-cloudcode-pa.googleapis.com when it is listed, then the first entry not
        // starting with a dot, and falls back to antigravity.google.
        var host = names.Contains("daily-cloudcode-pa.googleapis.com") ? "daily-cloudcode-pa.googleapis.com"
            : names.FirstOrDefault(n => !n.StartsWith('.')) ?? "antigravity.google";
        string[] addrs;
        // Only IPv4 answers are kept. A failed lookup goes to WhyBypass without answers, so the
        // check moves from the hosts file straight to the NRPT rule and direct queries. The row is
        // a Warn, never a Fail.
        try { addrs = (await Dns.GetHostAddressesAsync(host)).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToArray(); }
        catch (Exception e) { var (place, ns) = await WhyBypass(host, ObronixDns.Servers()); return (CheckStatus.Warn, "имя не разрешается: " + place, $"{host}: {e.Message}; {ns}"); }
        // The first answer equal to a node IP is the one connected to. If no answer matches, all
        // answers go to WhyBypass to find where the name was sent.
        var ip = addrs.FirstOrDefault(a => Nodes.All.Any(n => n.Ip == a));
        if (ip == null) { var (place, ns) = await WhyBypass(host, ObronixDns.Servers(), addrs); return (CheckStatus.Warn, "имя разрешается мимо приложения: " + place, $"{host} → {string.Join(" ", addrs)}; {ns}"); }
        try
        {
            // One 8 s token covers both the TCP connect and the TLS handshake. TargetHost sets SNI
            // and the name the certificate is validated against, so a certificate that does not
            // match the host fails here. Nothing is written after the handshake.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Parse(ip), 443, cts.Token);
            using var ssl = new System.Net.Security.SslStream(tcp.GetStream());
            await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
            return (CheckStatus.Ok, "доступ есть", $"{host} → {ip}, TLS {ssl.SslProtocol}");
        }
        catch (Exception e) { return (CheckStatus.Warn, "сервер пока не подтвердил доступ – подождите пару минут или перезапустите OBRONIX AI", $"{host} → {ip}: {e.GetType().Name} {e.Message}"); }
    }

    // Three DNS lookups cannot say where the chain broke, so find out what is in the way. `got` – what
    // the system returned for the name; each place on the way in is checked on its own.
    private static async Task<(string Place, string Chain)> WhyBypass(string host, IReadOnlyList<string> servers, string[]? got = null)
    {
        // Causes are checked from nearest to farthest, and the first hit returns: the hosts file,
        // a local answer, a missing NRPT rule, then direct queries to the DNS servers.
        var entry = DnsProbe.HostsEntry(host);
        if (entry != null) return ("в файле hosts есть строка для " + host + " – удалите её", "hosts: " + entry + " " + host);
        // An answer with this machine's address means something on it took the name.
        if (got?.FirstOrDefault(a => { IPAddress ip; return IPAddress.TryParse(a, out ip) && (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any)); }) is { } local)
        {
            // NRPT counts still go into the chain, so the report shows the rule state in this case
            // too.
            var (localRules, localPolicy) = DnsProbe.NrptRules("OBRONIX AI");
            return (local == "0.0.0.0" ? "его блокирует программа или настройка на этом компьютере – Windows получает адрес 0.0.0.0"
                : "его перехватывает программа на этом компьютере – Windows получает для него локальный адрес " + local,
                $"ответ Windows – адрес компьютера; правил NRPT приложения {localRules}, в политике {localPolicy}");
        }
        var (rules, policy) = DnsProbe.NrptRules("OBRONIX AI");
        var rulesText = $"правил NRPT приложения {rules}, в политике {policy}";
        // A count of zero returns at once, without querying any server.
        if (rules == 0) return ("правило DNS приложения пропало из Windows – перезапустите OBRONIX AI", rulesText);
        var tries = new List<string>();
        DnsProbe.Answer? direct = null;
        var replied = false;
        // At most the first two servers are asked, each with a 3 s limit, stopping at the first
        // one that returns addresses. Example: the first times out and the second returns
        // NXDOMAIN, so direct stays null, replied becomes true and the result reads "не дал адреса".
        foreach (var ns in servers.Take(2))
        {
            var a = await DnsProbe.QueryA(ns, host, 3000);
            tries.Add($"{ns}:53 → {(a.Addrs is { Length: > 0 } ? string.Join(" ", a.Addrs) : a.Error ?? "без адресов")}, {a.Ms} мс");
            if (a.Addrs is { Length: > 0 }) { direct = a; break; }
            // An empty answer, NXDOMAIN, REFUSED or another RCODE still counts as a reply from the server.
            if (a.Addrs != null || a.Error is "NXDOMAIN" or "REFUSED" || (a.Error?.StartsWith("RCODE") ?? false)) replied = true;
        }
        var chain = rulesText + "; напрямую " + string.Join("; ", tries);
        // Remaining outcomes: a reply without addresses, no reply at all, addresses that are not
        // node IPs, or correct addresses, which leaves the resolver path on this computer.
        if (direct == null && replied) return ("сервер DNS Obronix.one на прямой запрос не дал адреса", chain);
        if (direct == null) return ("сервер DNS Obronix.one не ответил на прямой запрос – запросы DNS к нему не пропускает сеть или сетевой фильтр на компьютере", chain);
        if (!direct.Addrs.Any(a => Nodes.All.Any(n => n.Ip == a))) return ("ответ DNS подменяется по пути к серверу Obronix.one – так делают роутер, провайдер или сетевой фильтр на компьютере (антивирус, AdGuard и похожие)", chain);
        return ("сервер Obronix.one отвечает верно, но Windows не применяет правило DNS приложения – его обходит другая программа или настройка на компьютере", chain);
    }

    /// <summary>
    /// Returns connect time in ms or a negative code. The 3 s token makes a timeout throw, which
    /// lands in the generic catch as -1, the same as a refused or unreachable host.
    /// </summary>
    private static async Task<int> TcpPing(string ip, int port)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            using var cts = new CancellationTokenSource(3000);
            // The stopwatch starts after the socket is created, so only the connect is timed.
            var sw = Stopwatch.StartNew();
            await s.ConnectAsync(IPAddress.Parse(ip), port, cts.Token);
            return (int)sw.ElapsedMilliseconds;
        }
        catch (SocketException se) when (se.SocketErrorCode == SocketError.AccessDenied)
        {
            // Windows forbids this program to connect – WSA 10013.
            return -2;
        }
        catch { return -1; }
    }

    // The reason, not just "нет связи" – the same data that goes into a report.
    internal static async Task<(int Code, string Body, string? Err)> Get(HttpClient c, string url)
    {
        // The body is cut to 4000 characters, and any non-2xx status is returned as a code rather
        // than an error. Failures return code 0 with a tagged message. A cancellation, which is
        // how HttpClient reports its timeout, gets a fixed text that Friendly recognises.
        try { using var r = await c.GetAsync(url); var b = await r.Content.ReadAsStringAsync(); return ((int)r.StatusCode, b.Length > 4000 ? b[..4000] : b, null); }
        catch (HttpRequestException he) { return (0, "", Net.Tagged(he, he.HttpRequestError + ": " + he.Message)); }
        catch (TaskCanceledException) { return (0, "", "нет ответа за 15 с"); }
        catch (Exception e) { return (0, "", Net.Tagged(e, e.Message)); }
    }

    /// <summary>
    /// The first matching check wins, so a message that mentions both a timeout and SSL reads as a
    /// timeout. Russian and English fragments are both matched. Example: "нет ответа за 15 с"
    /// becomes "сервер не ответил вовремя", and null becomes "нет ответа".
    /// </summary>
    internal static string Friendly(string? err)
    {
        if (err == null) return "нет ответа";
        if (Net.Blocked(err)) return "соединение запрещено на этом компьютере – проверьте брандмауэр и антивирус";
        if (err.Contains("нет ответа", StringComparison.Ordinal) || err.Contains("timed out", StringComparison.OrdinalIgnoreCase)) return "сервер не ответил вовремя";
        if (err.Contains("refused", StringComparison.OrdinalIgnoreCase) || err.Contains("отверг", StringComparison.OrdinalIgnoreCase)) return "соединение отклонено";
        if (err.Contains("reset", StringComparison.OrdinalIgnoreCase) || err.Contains("разорвал", StringComparison.OrdinalIgnoreCase)) return "соединение сброшено";
        if (err.Contains("SSL", StringComparison.OrdinalIgnoreCase) || err.Contains("certificate", StringComparison.OrdinalIgnoreCase)) return "ошибка защищённого соединения";
        if (err.Contains("ProxyTunnel", StringComparison.OrdinalIgnoreCase) || err.Contains("407", StringComparison.Ordinal)) return "сервер не пустил";
        return "нет связи";
    }

    private static string OsText()
    {
        // Any registry or formatting failure falls back to Environment.OSVersion.VersionString.
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var name = $"{k?.GetValue("ProductName")}";
            // ProductName still says "Windows 10" on every Windows 11 – Environment.OSVersion follows build 22000.
            if (Environment.OSVersion.Version.Build >= 22000) name = name.Replace("Windows 10", "Windows 11");
            // Example: build 22631 with UBR 1234 on x64 reads "Windows 11 Pro <DisplayVersion>
            // (22631.1234), X64".
            return $"{name} {k?.GetValue("DisplayVersion")} ({Environment.OSVersion.Version.Build}.{k?.GetValue("UBR")}), {RuntimeInformation.OSArchitecture}";
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    // Masks e-mails, payment links and known secret shapes before log lines go into a report.
    private static string Clean(string line)
    {
        // Masking runs before the 400-character cut: e-mails first, then the confirmation_url
        // value, then Log.Redact. A value is therefore masked before any truncation.
        line = EmailRe.Replace(line, "<почта>");
        line = Regex.Replace(line, "\"confirmation_url\":\"[^\"]*\"", "\"confirmation_url\":\"…\"");
        line = Log.Redact(line);
        return line.Length > 400 ? line[..400] + "…" : line;
    }

    /// <summary>
    /// The layout is fixed as version 1. "-trial30" is appended to the app version whenever
    /// License.TrialPromo is positive. The comment is capped at 2000 characters, status is the
    /// lowercased enum name such as "fail", and the log holds the last 120 lines, each passed
    /// through Clean. reportOnly rows are included.
    /// </summary>
    public static JsonObject BuildReport(List<CheckItem> checks, string comment) => new()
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
        ["payments"] = new JsonArray(License.PassPayments().Select(p => (JsonNode)JsonValue.Create(p)!).ToArray()),
        ["pass"] = Pass.StateJson(),
        ["obronixDns"] = ObronixDns.StateJson(),
        ["devTools"] = DevTools.StateJson(),
        ["grokBot"] = GrokBot.StateJson(),
        ["checks"] = new JsonArray(checks.Select(c => (JsonNode)new JsonObject
        {
            ["name"] = c.Name,
            ["status"] = c.Status.ToString().ToLowerInvariant(),
            ["detail"] = c.Detail,
            ["raw"] = c.Raw,
        }).ToArray()),
        ["log"] = new JsonArray(Log.Tail(120).Select(l => (JsonNode)JsonValue.Create(Clean(l))!).ToArray()),
    };

    public static async Task<(bool Ok, string RefOrError)> Send(JsonObject report)
    {
        var url = ReportUrl;
        if (url.Length == 0) return (false, "Отправка отчётов пока не настроена. Нажмите «Скопировать» и пришлите текст в комментарии.");
        try
        {
            using var content = new StringContent(report.ToJsonString(), Encoding.UTF8, "application/json");
            // Sent through Net.Direct, not through the node-proxy client used in Run. Any
            // exception here, including one from parsing the reply, ends in the catch below.
            using var resp = await Net.Direct.PostAsync(url, content);
            var reply = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject;
            // Success needs a 2xx status and an "id" string in a JSON object reply, and that id is
            // returned as the reference. Otherwise "too_many" gets its own wording, any other
            // reason is shown as is, and with no reason or no object the HTTP status code is
            // shown.
            if (resp.IsSuccessStatusCode && reply != null && JsonFile.Str(reply, "id") is { } id) { Log.Info("Отчёт отправлен, номер " + id); return (true, id); }
            var error = reply != null ? JsonFile.Str(reply, "reason") == "too_many" ? "слишком много отчётов подряд – попробуйте через час" : JsonFile.Str(reply, "reason") ?? $"код {(int)resp.StatusCode}" : $"код {(int)resp.StatusCode}";
            Log.Warn("Отчёт не отправлен: " + error);
            return (false, "Отчёт не отправлен: " + error);
        }
        catch (Exception e) { Log.Error("Отчёт не отправлен", e); return (false, "Отчёт не отправлен: нет связи с сервером. Нажмите «Скопировать» и пришлите текст в комментарии."); }
    }

    /// <summary>
    /// Produces the copyable summary: a header with version, OS, mode and license, then one line
    /// per visible row with ✓ for Ok, ! for Warn, ✗ for Fail and · for anything else. Raw details
    /// are left out.
    /// </summary>
    public static string AsText(List<CheckItem> checks)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"OBRONIX AI {AppInfo.Version}, {OsText()}");
        // Uses the same trial-used override as Run's subscription row.
        sb.AppendLine("Режим: " + (Core.Mode == "paid" ? "включён" : "выключен") + ", " + (!License.IsPaid() && Pass.Denied == "trial_used" ? "пробный период на этом компьютере уже использован" : License.Describe()));
        foreach (var c in checks.Where(c => !c.ReportOnly)) sb.AppendLine($"{(c.Status == CheckStatus.Ok ? "✓" : c.Status == CheckStatus.Warn ? "!" : c.Status == CheckStatus.Fail ? "✗" : "·")} {c.Name}: {c.Detail}");
        return sb.ToString();
    }

    // A VPN is often fine, but some block the very servers this app connects to – so warn.
    private static readonly string[] VpnHints = { "wintun", "wireguard", "tap-windows", "tap-", "openvpn", "amnezia", "outline", "proton", "nord", "hiddify", "v2ray", "xray", "sing-box", "singbox", "clash", "mihomo", "nekobox", "happ", "kaspersky", "adguard", "warp", "cloudflare", "zerotier", "tailscale", "radmin", "hamachi", "softether", "forti", "cisco", "anyconnect", "pangp", "vpn" };
}
