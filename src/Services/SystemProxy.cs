/*
 * Points Windows at a PAC URL and later undoes only what it set. Apply checks the local PAC server
 * and falls back to the remote PAC. It records the prior machine-scope PAC and the proxy policy in
 * Settings. It then writes the URL to WinINET's AutoConfigURL and, where netsh advproxy exists, to
 * the WinHTTP user and machine scopes. Reset uses those stored values to decide which scopes to
 * clear or restore, then deletes them, so each Apply is expected to be followed by a Reset.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Obronix.AI.Services;

/// <summary>
/// Системный прокси Windows: API advproxy (netsh winhttp ... settings-file=JSON) + WinINET.
/// Прежний machine-scope PAC запоминается и при снятии возвращается; снимаются только наши настройки.
/// </summary>
public static class SystemProxy {
    private const string InetKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// Option codes for settings-changed and refresh, sent after the registry write so running
    /// WinINET clients reload the proxy.
    /// </summary>
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    /// <summary>
    /// Mirrors the WinHTTP current-user IE proxy structure. The string fields are raw pointers the
    /// OS allocates, and the caller must free them with GlobalFree.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct IeProxyConfig { [MarshalAs(UnmanagedType.Bool)] public bool AutoDetect; public nint AutoConfigUrl; public nint Proxy; public nint ProxyBypass; }

    [DllImport("winhttp.dll", SetLastError = true)] private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref IeProxyConfig c);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint h);
    [DllImport("wininet.dll", SetLastError = true)] private static extern bool InternetSetOption(nint h, int option, nint buf, int len);

    private static string Netsh => Proc.Sys("netsh.exe");
    private static bool? _adv;
    /// <summary>
    /// The netsh probe runs once per process on first use, and the result is cached in _adv. A
    /// nonzero exit code means advproxy is unavailable. Apply and Reset then rely on WinINET and
    /// netsh import instead.
    /// </summary>
    public static bool HasAdvProxy => _adv ??= Proc.Run(Netsh, "winhttp show advproxy", 15000).Code == 0;

    public static string WinInet() {
        using var k = Registry.CurrentUser.OpenSubKey(InetKey);
        // Returns null when the key or value is absent or not a string.
        return k?.GetValue("AutoConfigURL") as string;
    }

    public static string WinHttp(string? scope) {
        string r = Proc.Run(Netsh, $"winhttp show advproxy setting-scope={scope}", 15000).StdOut;
        // Pulls the AutoconfigUrl string out of the JSON that netsh prints for the requested
        // scope.
        var m = Regex.Match(r, @"""AutoconfigUrl""\s*:\s*""([^""]*)""", RegexOptions.IgnoreCase);
        // An empty URL is reported as null, so callers treat a cleared scope and a missing one
        // alike.
        return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
    }

    public static int? Policy() {
        using var k = Registry.LocalMachine.OpenSubKey(PolicyKey);
        // Only an int (DWORD) value is returned; a missing key, missing value or other type gives
        // null.
        return k?.GetValue("ProxySettingsPerUser") is int i ? i : null;
    }

    public static string HklmAutoConfig() {
        using var k = Registry.LocalMachine.OpenSubKey(InetKey);
        return k?.GetValue("AutoConfigURL") as string;
    }

    /// <summary>
    /// Writes the settings JSON to a temporary file named by scope and process id, then hands the
    /// file to netsh. The file is deleted afterwards whether netsh succeeds or throws. An empty
    /// pacUrl clears the scope's PAC, which Reset relies on.
    /// </summary>
    private static ProcResult SetWinHttp(string scope, string pacUrl, string bypass = "") {
        string file = Path.Combine(Path.GetTempPath(), $"obronix-ai-{scope}-{Environment.ProcessId}.json");
        // AutoDetect строго false.
        File.WriteAllText(file, "{\"Proxy\":\"\",\"ProxyBypass\":\"" + bypass + "\",\"AutoconfigUrl\":\"" + pacUrl + "\",\"AutoDetect\":false}");
        try { return Proc.Run(Netsh, $"winhttp set advproxy setting-scope={scope} settings-file=\"{file}\"", 30000); }
        finally { try { File.Delete(file); } catch { } }
    }

    private static void SetWinInet(string url) {
        using (var k = Registry.CurrentUser.CreateSubKey(InetKey)) {
            // A null url removes the value; passing false means an already missing value doesn't
            // throw.
            if (url == null) k.DeleteValue("AutoConfigURL", false);
            else k.SetValue("AutoConfigURL", url, RegistryValueKind.String);
        }
        // Both calls use a null handle so processes already running pick up the new AutoConfigURL.
        InternetSetOption(0, InternetOptionSettingsChanged, 0, 0);
        InternetSetOption(0, InternetOptionRefresh, 0, 0);
    }

    /// <summary>Локальный PAC – в настройки; если он не ответил – PAC узла, если тот доступен.</summary>
    public static async Task<(bool ok, string message)> Apply(string remotePac) {
        // PacServer gets the remote URL before it starts; the local URL is then probed to see
        // whether the server answers.
        PacServer.CurrentPacUrl = remotePac;
        PacServer.Start();
        var (local, diag) = await PacServer.Probe(PacServer.LocalUrl);
        if (!local) Log.Warn($"Локальный PAC {PacServer.LocalUrl} не ответил: {diag} – Windows получит PAC узла");
        string target = local ? PacServer.LocalUrl : remotePac;
        // The remote PAC is probed only as a fallback. If it also fails, Apply stops before
        // touching any setting, and Net.Blocked picks a firewall message or a connectivity
        // message.
        if (!local) {
            var (remote, remoteDiag) = await PacServer.Probe(remotePac);
            if (!remote) {
                Log.Warn("PAC validation failed for: " + target + " – " + remoteDiag);
                return (false, Net.Blocked(remoteDiag) ? "Windows не даёт OBRONIX AI подключиться к серверу: проверьте брандмауэр и антивирус, разрешите в них OBRONIX AI и повторите."
                                              : "Файл настроек прокси недоступен. Проверьте интернет и повторите.");
            }
        }

        bool adv = HasAdvProxy;
        Log.Info($"Включение: PAC {target} (узел {remotePac}), advproxy {adv}");
        // The machine-scope PAC is read before anything changes.
        string machineBefore = adv ? WinHttp("machine") : null;
        // It is saved only if it isn't a known node PAC and nothing is saved yet. A repeated Apply
        // therefore never replaces the pre-Apply value with one of our own URLs.
        if (machineBefore != null && !Array.Exists(Nodes.All, n => string.Equals(n.PacUrl, machineBefore, StringComparison.OrdinalIgnoreCase)))
            Settings.Patch(o => { if (JsonFile.Str(o, "machinePacBefore") == null) o["machinePacBefore"] = machineBefore; });
        // Recorded once, with "none" for an absent value, so Reset can tell "was absent" from
        // "never recorded" (null).
        if (Settings.Snapshot()["policyBefore"] == null)
            Settings.Patch(o => o["policyBefore"] = Policy()?.ToString() ?? "none");

        // Without advproxy, WinINET is set first and WinHTTP imports it. With advproxy, the user
        // scope gets the target with a <local> bypass, and WinINET is written only if netsh
        // accepted it.
        if (!adv) {
            SetWinInet(target);
            Proc.Run(Netsh, "winhttp import proxy source=ie", 20000);
        } else {
            var r = SetWinHttp("user", target, "<local>");
            if (r.Code != 0) { Log.Error("Windows: Ошибка выполнения netsh: " + r.Text); return (false, "Windows не приняла настройки прокси: " + Short(r.Text)); }
            SetWinInet(target);
        }
        // AutoConfigURL is read back; a mismatch fails Apply even though every write call
        // returned.
        if (!string.Equals(WinInet(), target, StringComparison.OrdinalIgnoreCase))
            return (false, "Настройки не подтверждены системой. Возможно, их блокирует политика или другая программа.");

        // A machine-scope failure is only logged and doesn't fail Apply.
        if (adv) {
            // machine-scope (Windows Update / Delivery Optimization) ставим на PAC узла без bypass.
            var rm = SetWinHttp("machine", remotePac, "");
            Log.Info(rm.Code == 0 ? "machine-scope advproxy применён (Windows Update / Delivery Optimization)" : "machine-scope advproxy не применён: " + Short(rm.Text));
        }
        return (true, "Режим Obronix AI включён.");
    }

    public static void Reset(string reason) {
        Log.Info("Снимаем системные настройки прокси (" + reason + ")");
        // A single snapshot supplies both saved values before they are removed at the end.
        JsonObject s = Settings.Snapshot();
        string machineBefore = JsonFile.Str(s, "machinePacBefore");
        string inet = WinInet();
        if (HasAdvProxy) {
            string machine = WinHttp("machine");
            string user = WinHttp("user");
            // Machine scope counts as ours only when it holds one of our URLs and differs from the
            // saved pre-Apply value.
            bool machineOurs = Nodes.IsOurPacUrl(machine) && !string.Equals(machine, machineBefore, StringComparison.OrdinalIgnoreCase);
            // If any scope holds our URL, the user scope is cleared, whatever it currently holds.
            bool wasOurs = machineOurs || Nodes.IsOurPacUrl(user) || Nodes.IsOurPacUrl(inet);
            // With no saved value, our machine PAC is cleared; with one, it is restored to that
            // value below instead.
            if (machineOurs && machineBefore == null) { SetWinHttp("machine", "", ""); Log.Info("WinHTTP: machine-scope сброшен"); }
            if (wasOurs) { SetWinHttp("user", "", ""); Log.Info("WinHTTP: user-scope сброшен"); }
            if (machineOurs && machineBefore != null) { SetWinHttp("machine", machineBefore, ""); Log.Info("WinHTTP: machine-scope возвращён на " + machineBefore); }
            // The user scope is re-read and cleared again if it still holds our URL, but only when
            // no machine value was saved.
            if (Nodes.IsOurPacUrl(WinHttp("user")) && machineBefore == null) { SetWinHttp("user", "", ""); Log.Info("WinHTTP: user-scope сброшен повторно"); }
        }
        // WinINET is judged by the value read before the WinHTTP changes.
        if (Nodes.IsOurPacUrl(inet)) { SetWinInet(null); Log.Info("WinINET: AutoConfigURL удалён"); }
        string policyBefore = JsonFile.Str(s, "policyBefore");
        // The is-pattern binds first: policyBefore is ("none" or null). The policy value is
        // deleted only when it equals 0, no machine PAC was saved, the policy was absent or
        // unrecorded before Apply, advproxy exists and machine scope is now empty.
        if (machineBefore == null && policyBefore is "none" or null && HasAdvProxy && WinHttp("machine") == null) {
            try {
                using var k = Registry.LocalMachine.OpenSubKey(PolicyKey, true);
                if (k?.GetValue("ProxySettingsPerUser") is int v && v == 0) { k.DeleteValue("ProxySettingsPerUser", false); Log.Info("политика ProxySettingsPerUser снята"); }
            } catch (Exception ex) { Log.Error("политика ProxySettingsPerUser не снята", ex); }
        }
        // The stored values are removed whichever branches ran, so the next Apply records fresh
        // ones.
        Settings.Patch(o => { o.Remove("machinePacBefore"); o.Remove("policyBefore"); });
    }

    /// <summary>Для диагностики: куда ведёт системный прокси для URL.</summary>
    public static string RouteFor(string url) {
        try {
            var u = new Uri(url);
            var p = WebRequest.GetSystemWebProxy().GetProxy(u);
            // GetProxy returns the same Uri when no proxy applies, so that case and null both mean
            // direct; otherwise host:port is shown.
            return p == null || p == u ? "напрямую" : p.Authority;
        } catch (Exception ex) { return "ошибка: " + ex.Message; }
    }

    /// <summary>
    /// Caps text at 300 characters plus an ellipsis; a 450-character netsh error becomes its first
    /// 300 characters and "…".
    /// </summary>
    private static string Short(string s) => s.Length > 300 ? s[..300] + "…" : s;

    /// <summary>Диагностика: конфигурация прокси текущего пользователя через API ОС – (PAC, Proxy, AutoDetect).</summary>
    public static (string Pac, string Proxy, bool Auto)? BrowserConfig() {
        var cfg = new IeProxyConfig();
        try {
            // On failure the finally still runs, but every pointer is zero because cfg started
            // empty.
            if (!WinHttpGetIEProxyConfigForCurrentUser(ref cfg)) return null;
            return (Marshal.PtrToStringUni(cfg.AutoConfigUrl), Marshal.PtrToStringUni(cfg.Proxy), cfg.AutoDetect);
        } catch { return null; }
        finally {
            // Every non-zero string from the OS is freed, including ProxyBypass, which isn't
            // returned.
            foreach (nint p in new[] { cfg.AutoConfigUrl, cfg.Proxy, cfg.ProxyBypass })
                if (p != 0) GlobalFree(p);
        }
    }
}
