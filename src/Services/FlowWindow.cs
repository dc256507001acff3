/*
 * Finds installed Chromium-based browsers and Firefox, picks one from settings, and launches it in
 * its own profile whose traffic goes through a chosen node's HTTP proxy on port 8889 to open
 * Google Flow. Open allows one launch at a time, then OpenCore runs a fixed chain: paid-mode
 * check, fresh browser scan, policy check, node pick and access confirmation, a probe request
 * through the node, and only then profile preparation and process start. The browser list is
 * cached in static fields for 30 seconds and shared by Browsers, Chosen, FindEdge and StateJson.
 * LastResult and LastOpenedAt record the latest attempt, and StateJson bundles them with browser,
 * policy and per-node Google data into one JSON object.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Obronix.AI.Services;

// Отдельное окно Google Flow – для тех, кто подписан и платит.
//
// Окно-приложение со своим профилем не смешивается с обычным браузером: вход в аккаунт
// Google действует только внутри него, а трафик идёт через сервер.
public static class FlowWindow
{
    /// <summary>
    /// Edge uses this folder directly; every other browser gets a sibling folder named "Flow-" plus
    /// its Id, so the parent of this path is the shared root for all profiles.
    /// </summary>
    public static string ProfileDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBRONIX AI", "Flow");

    /// <summary>
    /// Matched case-insensitively against the body of a 200 response in Probe; any hit, in English
    /// or Russian wording, turns an otherwise successful check into a failure.
    /// </summary>
    private static readonly Regex Refused = new(
        "not (currently )?available in your (country|region)|unavailable in your|supported in your country|не поддерживается в вашей стране|недоступ\\S* в ваш",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// StartUrl is what the launched window opens, while CheckUrl is only fetched by Probe through
    /// the node before launch.
    /// </summary>
    public const string StartUrl = "https://labs.google/fx/tools/flow";
    private const string CheckUrl = "https://flow.google.com/about";

    // Браузеры, из которых можно выбирать. Ищутся по реестру App Paths, затем в каталогах
    // Program Files и профиля пользователя.
    //
    // У Edge, Chrome, Яндекса, Brave, Vivaldi и Opera общее ядро Chromium (флаги
    // --user-data-dir, --proxy-server, --app), а Firefox запускается с -profile, и прокси
    // ему задаётся ключами в user.js.
    //
    // Каждый найденный браузер получает свой профиль: смешивать один профиль между
    // разными движками нельзя.
    //
    // Список перечитывается каждые 30 секунд – чтобы браузер, установленный уже после
    // запуска, появился без перезапуска. Политики и выбранный браузер читаются заново
    // на каждое открытие.
    private static readonly (string Id, string Name, string Exe, string[] Dirs, string? Policy)[] Known = new[]
    {
        ("edge", "Microsoft Edge", "msedge.exe", new[] { @"Microsoft\Edge\Application" }, @"Microsoft\Edge"),
        ("chrome", "Google Chrome", "chrome.exe", new[] { @"Google\Chrome\Application" }, @"Google\Chrome"),
        ("yandex", "Яндекс Браузер", "browser.exe", new[] { @"Yandex\YandexBrowser\Application" }, @"YandexBrowser"),
        ("brave", "Brave", "brave.exe", new[] { @"BraveSoftware\Brave-Browser\Application" }, @"BraveSoftware\Brave"),
        ("vivaldi", "Vivaldi", "vivaldi.exe", new[] { @"Vivaldi\Application" }, null),
        ("opera", "Opera", "opera.exe", new[] { @"Programs\Opera", "Opera" }, null),
        ("firefox", "Firefox", "firefox.exe", new[] { "Mozilla Firefox" }, @"Mozilla\Firefox"),
    };

    /// <summary>
    /// LastResult is set by Open after every completed attempt, successful or not, and LastOpenedAt
    /// only after a process start; StateJson sends null for LastOpenedAt while it still holds its
    /// default.
    /// </summary>
    public static string? LastResult { get; private set; }
    public static DateTimeOffset LastOpenedAt { get; private set; }

    /// <summary>
    /// Cache for Browsers: the list and the UTC time it was built, always written together; a null
    /// list forces a scan.
    /// </summary>
    private static List<FlowBrowser>? _browsers;
    private static DateTimeOffset _browsersAt;

    /// <summary>
    /// Probes every Known entry with Locate and keeps, in Known's order, those whose exe was found;
    /// fresh forces a rescan whatever the cache age.
    /// </summary>
    public static List<FlowBrowser> Browsers(bool fresh = false)
    {
        // Example: scanned at 0 s, a call at 20 s returns the same list object, a call at 31 s
        // scans again.
        if (!fresh && _browsers != null && DateTimeOffset.UtcNow - _browsersAt < TimeSpan.FromSeconds(30))
            return _browsers;

        var found = new List<FlowBrowser>();
        // For Chrome the profile becomes this root plus Flow-chrome, while Edge stays in Flow
        // itself.
        var profilesRoot = Path.GetDirectoryName(ProfileDir)!; // ...\AppData\Local\OBRONIX AI
        foreach (var k in Known)
        {
            var exe = Locate(k.Exe, k.Dirs);
            if (exe == null) continue;
            // Only the Firefox entry is launched with -profile and user.js; every other Id takes
            // the Chromium argument path in Args.
            found.Add(new FlowBrowser(
                k.Id, k.Name, exe,
                Firefox: k.Id == "firefox",
                ProfileDir: k.Id == "edge"
                    ? ProfileDir
                    : Path.Combine(profilesRoot, $"Flow-{k.Id}")));
        }
        // The returned list is the cached instance itself, so callers share it, and a rescan
        // replaces it rather than changing it.
        _browsers = found;
        _browsersAt = DateTimeOffset.UtcNow;
        return found;
    }

    // Путь до exe – только если это тот браузер, а не кусок другого.
    //
    // Сначала App Paths (HKCU, затем HKLM): путь оттуда принимается, только если он лежит
    // в одном из каталогов браузера. Потом – Program Files обеих разрядностей и
    // LOCALAPPDATA текущего пользователя.
    private static string? Locate(string exe, string[] dirs)
    {
        // Путь должен проходить через один из каталогов этого браузера.
        bool Ours(string p) => dirs.Any(t => p.Contains($@"\{t}\", StringComparison.OrdinalIgnoreCase));

        // HKCU is tried before HKLM; a missing key or read error just moves on. The default value
        // may be quoted, so quotes are trimmed before both the directory check and File.Exists.
        // Example: C:\Program Files\Google\Chrome\Application\chrome.exe contains
        // \Google\Chrome\Application\ and is accepted, while C:\Tools\chrome.exe is skipped.
        foreach (var (root, key) in new[]
        {
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"),
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"),
        })
        {
            try
            {
                using var k = root.OpenSubKey($@"{key}\{exe}");
                if (k?.GetValue(null) is string p && Ours(p.Trim('"')) && File.Exists(p.Trim('"')))
                    return p.Trim('"');
            }
            catch { }
        }

        // Each of the three roots is combined with each browser directory and the first existing
        // file wins; unset variables are skipped. These paths skip Ours because they are built
        // from the browser's own directories, e.g. Opera as LOCALAPPDATA\Programs\Opera\opera.exe.
        foreach (var variable in new[] { "ProgramFiles", "ProgramFiles(x86)", "LOCALAPPDATA" })
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(root)) continue;
            foreach (var d in dirs)
            {
                var p = Path.Combine(root, d, exe);
                if (File.Exists(p)) return p;
            }
        }
        return null;
    }

    // Microsoft Edge – он поставляется вместе с Windows.
    public static FlowBrowser? FindEdge() => Browsers().FirstOrDefault(b => b.Id == "edge");

    // Выбранный в настройках браузер. Если его больше нет (удалили), берём Edge, потом
    // первый из найденных.
    public static FlowBrowser? Chosen(string? id = null)
    {
        var all = Browsers();
        // An explicit id wins over the saved "flowBrowser" setting, which wins over "edge".
        id ??= JsonFile.Str(Settings.Snapshot(), "flowBrowser") ?? "edge";
        // The result is null only when no browser was found at all. Example: saved "brave" not
        // installed but Edge present gives Edge; with neither Brave nor Edge, the first found in
        // Known's order, such as Chrome, is used.
        return all.FirstOrDefault(b => b.Id == id) ?? all.FirstOrDefault(b => b.Id == "edge") ?? all.FirstOrDefault();
    }

    // Политики, которые делают окно Flow бессмысленным: заданный прокси и принудительная
    // установка расширений. Смотрятся ключи SOFTWARE\Policies\<производитель> в HKLM и HKCU:
    // у Chromium это значения в самом ключе, у Firefox – подключи. Для Firefox ещё
    // проверяется distribution\policies.json в каталоге программы.
    //
    // Проверяется до запуска: с такой политикой окно пошло бы мимо сервера.
    private static readonly string[] ProxyPolicies = { "ProxyMode", "ProxyServer", "ProxyPacUrl", "ProxySettings", "ProxyServerMode" };

    /// <summary>Value count of a subkey, or null when it is missing; the subkey is closed again at once.</summary>
    private static int? SubValues(RegistryKey key, string name)
    {
        using var sub = key.OpenSubKey(name);
        return sub?.ValueCount;
    }

    /// <summary>
    /// Returns "прокси" or "расширения" for the first problem found, or null. OpenCore compares
    /// against the literal "прокси" to pick its message, so the strings must stay in step. HKLM is
    /// checked before HKCU, proxy before extensions in each key; Vivaldi and Opera, having no
    /// Policy entry, skip the registry.
    /// </summary>
    public static string? PolicyProblem(FlowBrowser b)
    {
        // b.Id must be one of Known's Ids, which holds for every FlowBrowser built by Browsers.
        var dir = Known.First(k => k.Id == b.Id).Policy;
        if (dir != null)
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                try
                {
                    using var key = root.OpenSubKey(@"SOFTWARE\Policies\" + dir);
                    if (key == null) continue;
                    // For Chromium any ProxyPolicies value present counts, whatever it holds; for
                    // Firefox a Proxy subkey is enough. Chromium extensions count only when
                    // ExtensionInstallForcelist has at least one value: a missing subkey gives
                    // null and an empty one 0, both failing "> 0". A key that can't be read counts
                    // as no policy.
                    if (b.Firefox
                        ? SubValues(key, "Proxy") != null
                        : ProxyPolicies.Any(v => key.GetValue(v) != null))
                        return "прокси";
                    // Расширения, поставленные политикой, в защищённом окне недопустимы.
                    if (b.Firefox
                        ? SubValues(key, @"Extensions\Install") != null || SubValues(key, "ExtensionSettings") != null || key.GetValue("ExtensionSettings") != null
                        : SubValues(key, "ExtensionInstallForcelist") > 0)
                        return "расширения";
                }
                catch { }

        // A missing policies.json, invalid JSON, or a "policies" value that isn't an object means
        // no problem, since errors are swallowed.
        if (b.Firefox)
        {
            // policies.json рядом с exe
            try
            {
                var file = Path.Combine(Path.GetDirectoryName(b.Exe)!, "distribution", "policies.json");
                if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file))?["policies"] is JsonObject pol)
                {
                    if (pol["Proxy"] != null) return "прокси";
                    if (pol["Extensions"]?["Install"] != null || pol["ExtensionSettings"] != null) return "расширения";
                }
            }
            catch { }
        }
        return null;
    }

    // Узел для окна: выбранный, если он принял квитанцию, иначе текущий – он же и
    // закрепляется в настройках.
    public static AppNode PickNode()
    {
        // The saved node is kept only if NodeStates holds an Ok entry for it; otherwise
        // Nodes.Current is returned.
        var id = JsonFile.Str(Settings.Snapshot(), "flowNode");
        var chosen = Nodes.All.FirstOrDefault(n => n.Id == id);
        if (chosen != null && Pass.NodeStates.TryGetValue(chosen.Id, out var st) && st.Ok) return chosen;

        var current = Nodes.Current;
        // The setting and log are written only on a real change. Example: saved "a" not Ok,
        // current "b" gives "b" saved and "a" logged; saved "b" not Ok with current "b" returns
        // "b" with no write.
        if (chosen == null || chosen.Id != current.Id)
        {
            Settings.Set("flowNode", current.Id);
            Log.Info($"Окно Flow: закреплён узел {current.Id}" + (chosen != null ? $" (был {chosen.Id} – не принял квитанцию)" : ""));
        }
        return current;
    }

    // То же самое, но без закрепления и без записи в настройки – для проверки подключения.
    public static AppNode PickNodeQuiet()
    {
        var id = JsonFile.Str(Settings.Snapshot(), "flowNode");
        var chosen = Nodes.All.FirstOrDefault(n => n.Id == id);
        // Same choice as PickNode, so a connection check tests the node the window would use.
        return chosen != null && Pass.NodeStates.TryGetValue(chosen.Id, out var st) && st.Ok ? chosen : Nodes.Current;
    }

    // Аргументы запуска. --proxy-server ведёт окно через узел на порт 8889.
    // disable_non_proxied_udp глушит WebRTC, чтобы адрес человека не утёк мимо прокси.
    public static string Args(FlowBrowser b, AppNode node, string url)
    {
        // --disable-quic: QUIC идёт по UDP мимо HTTP-прокси.
        if (!b.Firefox)
            return string.Join(" ",
                $"--user-data-dir=\"{b.ProfileDir}\"",
                $"--proxy-server=\"http://{node.Ip}:8889\"",
                "--force-webrtc-ip-handling-policy=disable_non_proxied_udp",
                "--disable-quic",
                "--disable-extensions", "--disable-sync", "--disable-component-update", "--disable-background-networking",
                "--no-first-run", "--no-default-browser-check", "--start-maximized",
                // Opera получает просто адрес, без --app.
                b.Id == "opera" ? $"\"{url}\"" : $"--app=\"{url}\"");

        // Firefox: свой профиль, прокси задаётся через user.js.
        return $"-profile \"{b.ProfileDir}\" \"{url}\"";
    }

    // Firefox: user.js перегенерируется при каждом открытии.
    public static void WriteFirefoxPrefs(FlowBrowser b, AppNode node)
    {
        // bool.ToString() даёт «True», и Firefox считает файл испорченным.
        static string PrefValue(object v) => v switch { bool x => x ? "true" : "false", int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture), _ => "\"" + v.ToString()!.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" };
        // Proxy type 1 sends both HTTP and SSL to the node's port 8889, with empty SOCKS and
        // no_proxies_on so no host is exempt. PrefValue formats values: true as true, 8889 as 8889,
        // strings with backslashes then quotes escaped, so a"b becomes "a\"b".
        var prefs = new (string K, object V)[]
        {
            ("network.proxy.type", 1),
            ("network.proxy.http", node.Ip), ("network.proxy.http_port", 8889),
            ("network.proxy.ssl", node.Ip), ("network.proxy.ssl_port", 8889),
            ("network.proxy.share_proxy_settings", true),
            ("network.proxy.socks", ""), ("network.proxy.no_proxies_on", ""),
            // Без перехода на прямое подключение, если узел недоступен.
            ("network.proxy.failover_direct", false), ("network.proxy.allow_bypass", false),
            // Плагины GMP и EME выключены.
            ("media.gmp-provider.enabled", false), ("media.gmp-gmpopenh264.enabled", false),
            ("media.gmp-widevinecdm.enabled", false), ("media.eme.enabled", false),
            ("browser.sessionstore.resume_from_crash", false),
            // HTTP/3 и WebRTC ведут мимо прокси.
            ("network.http.http3.enable", false), ("media.peerconnection.enabled", false),
            // Расширения не ставятся.
            ("xpinstall.enabled", false), ("extensions.enabledScopes", 5),
            ("extensions.autoDisableScopes", 15),
            ("network.dns.disablePrefetch", true), ("network.prefetch-next", false), ("network.predictor.enabled", false),
            ("network.captive-portal-service.enabled", false), ("network.connectivity-service.enabled", false),
            ("identity.fxaccounts.enabled", false),
            // Чтобы не выскакивало «Установить Firefox по умолчанию».
            ("browser.shell.checkDefaultBrowser", false),
            ("browser.aboutwelcome.enabled", false),
            ("browser.startup.homepage_override.mstone", "ignore"),
            ("startup.homepage_welcome_url", ""), ("startup.homepage_welcome_url.additional", ""),
            ("datareporting.policy.dataSubmissionPolicyBypassNotification", true),
            ("datareporting.healthreport.uploadEnabled", false),
            ("toolkit.telemetry.reportingpolicy.firstRun", false),
            ("app.normandy.enabled", false), ("app.shield.optoutstudies.enabled", false),
        };
        // Each pref becomes one user_pref line; the whole file is rewritten, so a node change
        // replaces the old proxy address and hand edits to user.js don't survive.
        var text = "// OBRONIX AI: окно Google Flow – файл переписывается при каждом открытии\n"
            + string.Concat(prefs.Select(p => $"user_pref(\"{p.K}\", {PrefValue(p.V)});\n"));
        // UTF8Encoding(false) writes no byte-order mark. The profile folder must exist; OpenCore
        // creates it just before.
        File.WriteAllText(Path.Combine(b.ProfileDir, "user.js"), text, new UTF8Encoding(false));
    }

    // Проверка через узел: достучаться до Flow и не словить страновую заглушку.
    public static async Task<(bool Ok, string Reason, string Detail)> Probe(AppNode node)
    {
        // The client goes through the same node:8889 proxy the browser will use, with the
        // 15-second span passed to Net.Make.
        using var via = Net.Make(TimeSpan.FromSeconds(15), new WebProxy("http://" + node.Ip + ":8889"));
        var sw = Stopwatch.StartNew();
        var (status, body, error) = await Diagnostics.Get(via, CheckUrl);
        var detail = $"через {node.Id} {node.Ip}:8889, {CheckUrl} код {status} за {sw.ElapsedMilliseconds} мс"
            + (error != null ? ", " + error : "");
        // Mapping: 200 with a Refused match fails with the country reason; plain 200 is Ok; 403 or
        // 407 means access not yet confirmed; another positive code such as 502 gives "ответ 502";
        // 0 or less goes to Diagnostics.Friendly(error). Detail always carries node, address, code
        // and elapsed ms.
        if (status == 200 && Refused.IsMatch(body))
            return (false, "Google отвечает, что Flow недоступен в стране сервера", detail + ", на странице отказ по стране");
        if (status == 200)
            return (true, "открывается через сервер", detail);
        var reason = status is 403 or 407 ? "сервер не пустил – подтверждение доступа ещё не дошло"
            : status > 0 ? $"ответ {status}"
            : Diagnostics.Friendly(error);
        return (false, reason, detail);
    }

    /// <summary>
    /// 1 while an Open call runs, 0 otherwise. Interlocked.Exchange returns the old value: the
    /// first caller sees 0 and sets 1, a second click sees 1 and is turned away without touching
    /// the flag.
    /// </summary>
    private static int _opening;

    // Открывает окно; пока одно открытие идёт, повторное отклоняется.
    public static async Task<(bool Ok, string Reason)> Open(string reason, string? browserId = null)
    {
        // Защита от двойного клика.
        if (Interlocked.Exchange(ref _opening, 1) == 1)
            return (false, "Окно Google Flow уже открывается.");
        try
        {
            var r = await OpenCore(reason, browserId);
            // Not set when OpenCore throws, since the exception skips this line.
            LastResult = $"{DateTimeOffset.Now:dd.MM HH:mm:ss} {(r.Ok ? "открыто" : "не открыто")}: {r.Reason}";
            return r;
        }
        finally
        {
            // Runs even when OpenCore throws, so one failure never leaves later Open calls
            // rejected.
            Interlocked.Exchange(ref _opening, 0);
        }
    }

    private static async Task<(bool Ok, string Reason)> OpenCore(string reason, string? browserId)
    {
        // Local checks come first and the network probe last, so the browser starts only after
        // every earlier step passed.
        if (Core.Mode != "paid")
            return (false, "Сначала включите режим Obronix AI – окно Google Flow работает только через сервер.");

        // fresh bypasses the 30-second cache; Chosen then reads the new list.
        Browsers(fresh: true); // браузер, установленный за минуту до нажатия кнопки, должен появиться сразу
        var br = Chosen(browserId);
        if (br == null)
        {
            Log.Warn("Окно Flow: не найден ни один браузер из списка");
            return (false, "Не найден браузер для окна Google Flow. Установите Microsoft Edge с microsoft.com/edge.");
        }
        // Сохранённого браузера нет (удалили) – говорим, на чём откроем вместо него.
        var wanted = browserId ?? JsonFile.Str(Settings.Snapshot(), "flowBrowser");
        // A mismatch means Chosen fell back to another browser; it is only logged and doesn't stop
        // the launch.
        if (wanted != null && wanted != br.Id) Log.Warn($"Окно Flow: браузер «{wanted}» не найден – открываю {br.Name}");

        // Политики проверяются до запуска: с ними окно пошло бы мимо сервера.
        var why = PolicyProblem(br);
        // A policy hit stops the launch before any node work or network request.
        if (why != null)
        {
            Log.Warn($"Окно Flow ({reason}): в политиках {br.Name} заданы {why} – не открываю");
            return (false, why == "прокси"
                ? $"В {br.Name} прокси задан политикой (администратором или другой программой) – окно пошло бы мимо сервера. Выберите другой браузер."
                : $"В {br.Name} расширения ставятся принудительно (политикой администратора или другой программы) – защищённое окно в нём не получится. Выберите другой браузер.");
        }

        var node = PickNode();
        // An unconfirmed node gets one awaited Pass.Tick, after which NodeStates is read again.
        if (!Pass.NodeStates.TryGetValue(node.Id, out var st) || !st.Ok)
            await Pass.Tick("окно Flow", true);

        if (!Pass.NodeStates.TryGetValue(node.Id, out st) || !st.Ok)
        {
            // st is null here when the node has no entry at all, so the log shows empty code and
            // error.
            Log.Warn($"Окно Flow ({reason}): узел {node.Id} не принял квитанцию ({st?.Code} {st?.Error})");
            return (false, "Сервер ещё не подтвердил доступ. Подождите минуту и попробуйте снова; не поможет – «Проверить подключение».");
        }

        // A failed probe blocks the launch even when the node is confirmed.
        var (ok, probeReason, probeDetail) = await Probe(node);
        Log.Info($"Окно Flow ({reason}): проверка – {probeReason}; {probeDetail}");
        if (!ok)
            return (false, $"Google Flow через сервер сейчас не открывается: {probeReason}. Попробуйте позже или нажмите «Проверить подключение».");

        try
        {
            // Needed first: Firefox writes user.js into this folder and Chromium receives it as
            // --user-data-dir.
            Directory.CreateDirectory(br.ProfileDir);
            if (br.Firefox) WriteFirefoxPrefs(br, node);
            var args = Args(br, node, StartUrl);
            // The exe runs directly with the built arguments and its own folder as working
            // directory. Disposing p only releases the handle; p?.Id just goes to the log. Any
            // exception from writing prefs or starting becomes a failure carrying its message.
            using var p = Process.Start(new ProcessStartInfo(br.Exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(br.Exe)! });
            LastOpenedAt = DateTimeOffset.Now;
            Log.Info($"Окно Flow ({reason}): {br.Name} запущен (pid {p?.Id}), узел {node.Id}, профиль {br.ProfileDir}");
        }
        catch (Exception e)
        {
            Log.Error($"Окно Flow: {br.Name} не запустился", e);
            return (false, $"Не удалось запустить {br.Name}: " + e.Message);
        }

        return (true, $"Google Flow открыт в отдельном окне ({br.Name}). Войдите в аккаунт Google – вход сохранится в этом окне, обычный профиль браузера он не затронет.");
    }

    // Что Google сообщил о стране выхода узла – если проверка была не раньше трёх часов назад.
    public static string? GeoText(AppNode node)
    {
        // Null when Nodes.Google has no entry, the check is over three hours old, or State is
        // neither "ok" nor "bad". Example: checked at 10:00 UTC, text shown at 12:59, null at
        // 13:01.
        if (!Nodes.Google.TryGetValue(node.Id, out var g)) return null;
        if (DateTimeOffset.UtcNow - g.At > TimeSpan.FromHours(3)) return null;
        var when = g.At.ToLocalTime().ToString("HH:mm");
        return g.State switch
        {
            "ok" => $"Google видит сервер в стране: {g.Place} (проверено в {when}).",
            "bad" => $"Последняя проверка в {when}: Google не пускает этот сервер ({g.Place}). Мы уже знаем и меняем выход.",
            _ => null,
        };
    }

    /// <summary>
    /// Each call re-reads settings and policies, and browsers through the 30-second cache.
    /// "profile" only says whether the folder exists, "policy" is PolicyProblem's string or null,
    /// and Google check times are Unix seconds.
    /// </summary>
    public static JsonObject StateJson() => new()
    {
        ["edge"] = FindEdge()?.Exe,
        ["browser"] = Chosen()?.Id,
        ["browsers"] = new JsonArray(Browsers().Select(b => (JsonNode)new JsonObject
        {
            ["id"] = b.Id,
            ["name"] = b.Name,
            ["exe"] = b.Exe,
            ["profile"] = Directory.Exists(b.ProfileDir),
            ["policy"] = PolicyProblem(b),
        }).ToArray()),
        ["profile"] = Chosen() is { } chosen && Directory.Exists(chosen.ProfileDir),
        ["flowNode"] = JsonFile.Str(Settings.Snapshot(), "flowNode"),
        ["lastResult"] = LastResult,
        ["lastOpenedAt"] = LastOpenedAt == default ? null : License.Iso(LastOpenedAt.UtcDateTime),
        ["google"] = new JsonObject(Nodes.Google.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, new JsonObject
        {
            ["place"] = kv.Value.Place, ["state"] = kv.Value.State, ["at"] = kv.Value.At.ToUnixTimeSeconds(),
        }))),
    };
}

/// <summary>
/// Firefox selects the -profile/user.js path in Args and the Firefox policy checks; ProfileDir is
/// per browser, Edge's being FlowWindow.ProfileDir.
/// </summary>
public record FlowBrowser(string Id, string Name, string Exe, bool Firefox, string ProfileDir);
