namespace Obronix.AI.Services;

using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Работа с системными настройками прокси: WinINET (AutoConfigURL в HKCU)
/// и WinHTTP (netsh winhttp set advproxy по областям user и machine).
/// При выключении снимаются только настройки, указывающие на PAC узлов;
/// netsh winhttp reset proxy не выполняется.
/// </summary>
public static class SystemProxy
{
    const string InetKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";

    static string Netsh => Proc.Sys("netsh.exe");

    /// <summary>Поддерживает ли система netsh winhttp advproxy.</summary>
    static bool? _adv;
    public static bool HasAdvProxy => _adv ??= Proc.Run(Netsh, "winhttp show advproxy", 15_000).Code == 0;

    /// <summary>Текущий AutoConfigURL в WinINET (null – пуст).</summary>
    public static string? WinInet()
    {
        using RegistryKey? k = Registry.CurrentUser.OpenSubKey(InetKey);
        return k?.GetValue("AutoConfigURL") as string;
    }

    /// <summary>WinHTTP autoConfigUrl в указанной области ("user"/"machine"); null – не задан.</summary>
    public static string? WinHttp(string scope)
    {
        var r = Proc.Run(Netsh, $"winhttp show advproxy setting-scope={scope}");
        Match m = Regex.Match(r.StdOut, @"""AutoconfigUrl""\s*:\s*""([^""]*)""", RegexOptions.IgnoreCase);
        return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
    }

    /// <summary>Значение политики ProxySettingsPerUser (null – не задана).</summary>
    public static int? Policy()
    {
        using RegistryKey? k = Registry.LocalMachine.OpenSubKey(PolicyKey);
        return k?.GetValue("ProxySettingsPerUser") is int v ? v : null;
    }

    /// <summary>AutoConfigURL в HKLM.</summary>
    public static string? HklmAutoConfig()
    {
        using RegistryKey? k = Registry.LocalMachine.OpenSubKey(InetKey);
        return k?.GetValue("AutoConfigURL") as string;
    }

    /// <summary>Применяет WinHTTP-область advproxy через временный settings-file: "user" - обычный клиент; "machine" - Windows Update. Файл удаляется сразу после вызова.</summary>
    static ProcResult SetWinHttp(string scope, string pacUrl, string bypass = "")
    {
        string file = Path.Combine(Path.GetTempPath(), $"obronix-ai-{scope}-{Environment.ProcessId}.json");
        File.WriteAllText(file,
            "{\"Proxy\":\"\",\"ProxyBypass\":\"" + bypass +
            "\",\"AutoconfigUrl\":\"" + pacUrl + "\",\"AutoDetect\":false}");
        try { return Proc.Run(Netsh, $"winhttp set advproxy setting-scope={scope} settings-file=\"{file}\"", 30_000); }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>Устанавливает AutoConfigURL в WinINET; null – удалить.</summary>
    static void SetWinInet(string? url)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(InetKey)!;
        if (url is null) key.DeleteValue("AutoConfigURL", false);
        else key.SetValue("AutoConfigURL", url, RegistryValueKind.String);
        InternetSetOption(0, 39, 0, 0); // INTERNET_OPTION_SETTINGS_CHANGED
        InternetSetOption(0, 37, 0, 0); // INTERNET_OPTION_REFRESH
    }

    [DllImport("wininet.dll", SetLastError = true)]
    static extern bool InternetSetOption(nint h, int option, nint buf, int len);

    // Режим «включён» обслуживает локальный PAC через loopback-сервер.

    /// <summary>Включает режим Obronix AI через локальный PAC (loopback-сервер).
    /// При неудаче откат здесь не выполняется.</summary>
    public static async Task<(bool ok, string reason)> Apply(string remotePac)
    {
        // Сначала поднимаем локальный PAC-сервер с адресом удалённого PAC.
        PacServer.CurrentPacUrl = remotePac;
        PacServer.Start();

        // Системе отдаётся локальный PAC; удалённый - только если локальный сервер не ответил.
        bool localOk = await PacServer.Verify(PacServer.LocalUrl);
        string target = localOk ? PacServer.LocalUrl : remotePac;
        if (!localOk && !await PacServer.Verify(remotePac))
        {
            Log.Warn("PAC validation failed for: " + target);
            return (false, "Файл настроек прокси недоступен. Проверьте интернет и повторите.");
        }
        bool adv = HasAdvProxy;
        Log.Info($"Включение: PAC {target} (узел {remotePac}), advproxy {adv}");
        // Прежнее значение machine-scope сохраняется один раз и только если это не PAC одного из узлов.
        string? machineBefore = adv ? WinHttp("machine") : null;
        if (machineBefore is not null
            && !Nodes.All.Any(n => string.Equals(n.PacUrl, machineBefore, StringComparison.OrdinalIgnoreCase)))
            Settings.Patch(j => { if (JsonFile.Str(j, "machinePacBefore") is null) j["machinePacBefore"] = machineBefore; });
        // Снимок политики храним один раз.
        if (Settings.Snapshot()["policyBefore"] is null)
            Settings.Patch(j => j["policyBefore"] = Policy()?.ToString() ?? "none");

        // Без advproxy: сначала WinINET, затем WinHTTP импортирует настройки из WinINET.
        if (!adv)
        {
            SetWinInet(target);
            Proc.Run(Netsh, "winhttp import proxy source=ie", 20_000);
        }
        else
        {
            ProcResult w = SetWinHttp("user", target, "<local>");
            if (w.Code != 0) { Log.Error("Windows: Ошибка выполнения netsh: " + w.Text); return (false, "Windows не приняла настройки прокси: " + Short(w.Text)); }
            SetWinInet(target);
        }
        if (!string.Equals(WinInet(), target, StringComparison.OrdinalIgnoreCase))
            return (false, "Настройки не подтверждены системой. Возможно, их блокирует политика или другая программа.");

        if (adv)
        {
            ProcResult m = SetWinHttp("machine", remotePac);
            Log.Info(m.Code == 0 ? "machine-scope advproxy применён (Windows Update / Delivery Optimization)"
                                 : "machine-scope advproxy не применён: " + Short(m.Text));
        }

        return (true, "Режим Obronix AI включён.");
    }

    /// <summary>Восстановление состояния Windows.
    /// Снимаются только настройки, указывающие на PAC узлов; machine-scope
    /// возвращается к сохранённому до включения значению, если оно было.</summary>
    public static void Reset(string reason)
    {
        Log.Info("Снимаем системные настройки прокси (" + reason + ")");
        JsonObject state = Settings.Snapshot();
        string? prevMachine = JsonFile.Str(state, "machinePacBefore");
        string? wininet = WinInet();
        if (HasAdvProxy)
        {
            string? machine = WinHttp("machine");
            string? user = WinHttp("user");
            // machine-scope трогаем, только если он указывает на наш PAC и отличается от сохранённого значения.
            bool machineLock = Nodes.IsOurPacUrl(machine)
                               && !string.Equals(machine, prevMachine, StringComparison.OrdinalIgnoreCase);
            bool recognized = machineLock || Nodes.IsOurPacUrl(user) || Nodes.IsOurPacUrl(wininet);
            if (machineLock && prevMachine is null) { SetWinHttp("machine", "", ""); Log.Info("WinHTTP: machine-scope сброшен"); }
            if (recognized) { SetWinHttp("user", "", ""); Log.Info("WinHTTP: user-scope сброшен"); }
            if (machineLock && prevMachine is not null)
            { SetWinHttp("machine", prevMachine, ""); Log.Info("WinHTTP: machine-scope возвращён на " + prevMachine); }
            // Повторная проверка user-scope после сброса.
            if (Nodes.IsOurPacUrl(WinHttp("user")) && prevMachine is null)
            { SetWinHttp("user", "", ""); Log.Info("WinHTTP: user-scope сброшен повторно"); }
        }
        if (Nodes.IsOurPacUrl(wininet)) { SetWinInet(null); Log.Info("WinINET: AutoConfigURL удалён"); }

        // Если до включения machine-scope был пуст и политики не было, снимаем ProxySettingsPerUser=0.
        bool policyWasOurs = prevMachine is null
                             && JsonFile.Str(state, "policyBefore") is "none" or null;
        if (policyWasOurs && HasAdvProxy && WinHttp("machine") is null)
        {
            try
            {
                using RegistryKey? pk = Registry.LocalMachine.OpenSubKey(PolicyKey, true);
                if (pk?.GetValue("ProxySettingsPerUser") is int pv && pv == 0)
                { pk.DeleteValue("ProxySettingsPerUser", false); Log.Info("политика ProxySettingsPerUser снята"); }
            }
            catch (Exception ex) { Log.Error("политика ProxySettingsPerUser не снята", ex); }
        }
        Settings.Patch(j => { j.Remove("machinePacBefore"); j.Remove("policyBefore"); });
    }

    public static string RouteFor(string url)
    {
        try
        {
            var uri = new Uri(url);
            Uri? p = System.Net.WebRequest.GetSystemWebProxy().GetProxy(uri);
            return p is null || p == uri ? "напрямую" : p.Authority;
        }
        catch (Exception ex) { return "ошибка: " + ex.Message; }
    }

    static string Short(string s) => s.Length <= 300 ? s : s[..300] + "…";
}
