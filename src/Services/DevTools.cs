/*
 * Keeps the current user's HTTP_PROXY, HTTPS_PROXY and NO_PROXY registry environment values in
 * line with two settings flags. Sync compares the wanted state (setting on and paid mode) with the
 * recorded devToolsProxyApplied flag. On a change it calls ApplyVars, which saves a one-time JSON
 * backup before writing, or ClearVars, which restores from that backup and deletes it. NO_PROXY is
 * merged rather than replaced, so the user's own entries survive both applying and removing.
 * RestoreNow undoes the change on exit, and StateJson reports the state with the credential
 * masked.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Obronix.AI.Services;

/// Авторежим для инструментов разработки. Когда настройка включена и активен платный режим,
/// в переменные окружения пользователя записываются HTTP_PROXY, HTTPS_PROXY и NO_PROXY.
/// При выключении прежние значения восстанавливаются из резервной копии.
public static class DevTools
{
    private const string User = "obronix";
    private const string ProxyKey = "PROXY_KEY_PLACEHOLDER";

    /// <summary>
    /// The three names that backup, restore and live comparison all iterate; values are looked up
    /// by name, never by position.
    /// </summary>
    private static readonly string[] Vars = ["HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY"];

    /// Хосты, которые идут мимо прокси: loopback, *.local, пакетные репозитории, github.com,
    /// домены .ru, .su, .рф (.xn--p1ai), сервисы Яндекса и отдельные хосты Google.
    private static readonly string[] NoProxyList =
        ["localhost", "127.0.0.1", "::1", "*.local",
         "registry.npmjs.org", "registry.yarnpkg.com", "pypi.org", "files.pythonhosted.org",
         "crates.io", "index.crates.io", "static.crates.io", "proxy.golang.org",
         "sum.golang.org", "api.nuget.org", "rubygems.org", "repo.maven.apache.org",
         "github.com", "codeload.github.com", "objects.githubusercontent.com",
         "raw.githubusercontent.com", ".ru", ".su", ".xn--p1ai",
         "yandex.net", ".yandex.net", "yandex.com", ".yandex.com",
         "yastatic.net", ".yastatic.net", "yandexcloud.net", ".yandexcloud.net",
         "yandex.cloud", ".yandex.cloud",
         "daily-cloudcode-pa.googleapis.com", "antigravity.google", ".antigravity.google"];
    /// <summary>
    /// Lower-cased copy of the bypass list, used to tell our entries from the user's regardless of
    /// case.
    /// </summary>
    private static readonly HashSet<string> NoProxyKeys =
        new(NoProxyList.Select(e => e.ToLowerInvariant()));

    /// <summary>
    /// The file's existence doubles as a marker: ApplyVars writes it only when absent, so the
    /// values from before the first apply are kept across repeated applies until ClearVars deletes
    /// it.
    /// </summary>
    private static string BackupPath => AppInfo.Data("env-backup.json");

    /// <summary>
    /// Both URLs read the current node on every access, so after a node switch the expected value
    /// differs and Sync rewrites the variables.
    /// </summary>
    public static string ProxyUrl => $"http://{User}:{ProxyKey}@{Nodes.Current.DevProxy}";
    public static string ProxyUrlMasked => "http://obronix:***@" + Nodes.Current.DevProxy;

    /// <summary>
    /// Accepts comma, space, tab or semicolon separators; null yields an empty list, and
    /// case-insensitive duplicates collapse to the first spelling, so "a, B;b" gives [a, B].
    /// </summary>
    private static List<string> Split(string v) =>
        (v ?? "").Split([',', ' ', '\t', ';'], StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// Our list comes first, then the current entries that are not ours. For example, current
    /// "corp.lan,localhost" becomes the full list followed by ",corp.lan".
    /// </summary>
    private static string Merge(string? current) =>
        string.Join(",", NoProxyList.Concat(Split(current).Where(e => !NoProxyKeys.Contains(e.ToLowerInvariant()))));
    /// <summary>
    /// True only when every entry of ours is present, ignoring case; extra user entries are allowed
    /// and do not count as drift.
    /// </summary>
    private static bool HasAllOurs(string? current)
    {
        var have = new HashSet<string>(Split(current).Select(e => e.ToLowerInvariant()));
        return NoProxyList.All(e => have.Contains(e.ToLowerInvariant()));
    }
    /// <summary>
    /// With before null, every entry of ours is dropped; a null result makes Set delete the value
    /// instead of writing an empty one.
    /// </summary>
    private static string? Strip(string? current, string before)
    {
        // Убираем свои записи, кроме тех, что были в прежнем значении.
        var keep = new HashSet<string>(Split(before).Select(e => e.ToLowerInvariant()));
        var result = Split(current).Where(e => !NoProxyKeys.Contains(e.ToLowerInvariant()) || keep.Contains(e.ToLowerInvariant())).ToList();
        return result.Count == 0 ? null : string.Join(",", result);
    }

    /// <summary>
    /// Reads the raw unexpanded string so %VAR% references are compared and backed up as stored;
    /// missing and empty both become null.
    /// </summary>
    private static string? Get(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey("Environment");
        var v = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        return string.IsNullOrEmpty(v) ? null : v;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nuint wParam, string lParam, uint flags, uint timeout, out nuint result);

    /// <summary>
    /// A null value deletes the registry value without failing if it is absent; any other value is
    /// written as a plain string.
    /// </summary>
    private static void Set(Dictionary<string, string?> values)
    {
        using (var key = Registry.CurrentUser.CreateSubKey("Environment"))
        {
            foreach (var kv in values)
                if (kv.Value == null) key.DeleteValue(kv.Key, false);
                else key.SetValue(kv.Key, kv.Value, RegistryValueKind.String);
        }
        // Оповещаем программы об изменении окружения (таймаут 5 с)
        SendMessageTimeout(0xffff, 0x001A, UIntPtr.Zero, "Environment", 0x0002, 5000, out _);
    }
    /// <summary>
    /// Built from the current NO_PROXY so the user's entries are carried into the merged value.
    /// </summary>
    private static Dictionary<string, string?> Expected(string? currentNoProxy) => new()
    {
        ["HTTP_PROXY"] = ProxyUrl, ["HTTPS_PROXY"] = ProxyUrl, ["NO_PROXY"] = Merge(currentNoProxy)
    };
    private static void ApplyVars()
    {
        // The live values are read before anything is written, so the backup holds the pre-change
        // state.
        var prior = Vars.ToDictionary(v => v, Get);
        if (!File.Exists(BackupPath))
        {
            var values = new JsonObject();
            foreach (var kv in prior) values[kv.Key] = kv.Value is null ? null : JsonValue.Create(kv.Value);
            JsonFile.Write(BackupPath, new JsonObject { ["savedAt"] = License.Iso(DateTime.UtcNow), ["values"] = values });
            Log.Info("Прежние переменные окружения пользователя сохранены");
        }
        // The merge uses the same prior NO_PROXY that went into the backup.
        Set(Expected(prior["NO_PROXY"]));
    }

    private static Dictionary<string, string?> RestoreValues()
    {
        // Everything defaults to null, so without a readable backup both proxy variables are
        // deleted.
        var restored = Vars.ToDictionary(v => v, _ => (string?)null);
        if (JsonFile.Read(BackupPath)["values"] is JsonObject saved)
            foreach (var name in Vars)
            {
                var value = JsonFile.Str(saved, name);
                restored[name] = string.IsNullOrEmpty(value) ? null : value;
            }
        // Из текущего NO_PROXY убираем свои записи, оставляя те, что были в сохранённом значении.
        var current = Get("NO_PROXY");
        // Example: saved "corp.lan,localhost" and current "<our list>,corp.lan" leave
        // "localhost,corp.lan". Our localhost stays because it was there before.
        if (current != null) restored["NO_PROXY"] = Strip(current, restored["NO_PROXY"]);
        return restored;
    }

    private static void ClearVars()
    {
        Set(RestoreValues());
        // If deletion fails, the old file stays, and a later ApplyVars reuses it instead of saving
        // the state at that time.
        try { if (File.Exists(BackupPath)) File.Delete(BackupPath); } catch { }
    }

    /// <summary>
    /// Empty or non-URL strings fail TryCreate and return false; a match needs both a known host
    /// and one of the two ports.
    /// </summary>
    private static bool IsOurProxy(string v) => Uri.TryCreate(v, UriKind.Absolute, out var u) &&
        new[] { "ai.obronix.one" }.Concat(Nodes.All.Select(n => n.Ip)).Contains(u.Host) && (u.Port == 8888 || u.Port == 8890);

    /// <summary>
    /// One permit serializes Sync calls; RestoreNow does not take it.
    /// </summary>
    private static readonly SemaphoreSlim Queue = new(1, 1);
    /// Остатки нашего прокси в выключенном режиме проверяем один раз за запуск.
    private static bool _orphanChecked;

    /// Приводим переменные в соответствие с настройкой. Синхронизации
    /// выполняются по очереди.
    public static async Task Sync(string reason, string? mode = null)
    {
        await Queue.WaitAsync();
        try
        {
            // Registry writes and the broadcast, which can wait up to 5 s, run off the caller's
            // thread.
            await Task.Run(() =>
            {
                var current = Settings.Snapshot();
                // Прокси нужен, только если настройка включена и режим платный.
                bool want = (JsonFile.Bool(current, "devToolsProxy") ?? false)
                    && (mode ?? Core.Mode) == "paid";
                bool applied = JsonFile.Bool(current, "devToolsProxyApplied") ?? false;
                if (want == applied)
                {
                    if (want)
                    {
                        // With no transition pending, this repairs drift: a changed node URL,
                        // edited proxy values or removed bypass entries.
                        var live = Vars.ToDictionary(v => v, Get);
                        var expected = Expected(live["NO_PROXY"]);
                        if (live["HTTP_PROXY"] != expected["HTTP_PROXY"]
                            || live["HTTPS_PROXY"] != expected["HTTPS_PROXY"]
                            || !HasAllOurs(live["NO_PROXY"]))
                        {
                            // Переменные устарели или изменены извне – перезаписываем.
                            Log.Info("Переменные окружения для Codex устарели или изменены – записываем актуальные");
                            Set(expected);
                        }
                    }
                    else if (!_orphanChecked)
                    {
                        // Set before checking, so the cleanup is attempted at most once per
                        // process whatever happens.
                        _orphanChecked = true;
                        if (IsOurProxy(Get("HTTP_PROXY") ?? "") || IsOurProxy(Get("HTTPS_PROXY") ?? ""))
                        {
                            // Остаток после сбоя: наш адрес в режиме «выключено»
                            Log.Info("Переменные окружения для Codex: настройка выключена, а адрес нашего прокси остался – убираем");
                            // With a backup, a full restore is done; without one, only the
                            // variables that point at our proxy are deleted and our bypass entries
                            // are stripped, leaving other values alone.
                            if (File.Exists(BackupPath)) ClearVars();
                            else
                            {
                                var orphan = new Dictionary<string, string?>();
                                if (IsOurProxy(Get("HTTP_PROXY") ?? "")) orphan["HTTP_PROXY"] = null;
                                if (IsOurProxy(Get("HTTPS_PROXY") ?? "")) orphan["HTTPS_PROXY"] = null;
                                if (Split(Get("NO_PROXY")).Any(e => NoProxyKeys.Contains(e.ToLowerInvariant())))
                                    orphan["NO_PROXY"] = Strip(Get("NO_PROXY"), null);
                                Set(orphan);
                            }
                        }
                    }
                    // Returning here leaves devToolsProxyApplied untouched, since the state
                    // already matches.
                    return;
                }
                Log.Info($"Переменные окружения для Codex: {(want ? "устанавливаем" : "убираем")} ({reason})");
                try
                {
                    if (want) ApplyVars();
                    else ClearVars();
                    // The flag is stored only after the change succeeds; on an exception it stays
                    // as it was, so the next Sync retries the transition.
                    Settings.Set("devToolsProxyApplied", want);
                }
                catch (Exception ex) { Log.Error("Не удалось изменить переменные окружения пользователя", ex); return; }
            });
        }
        finally { Queue.Release(); }
    }

    /// Выход: убираем переменные только если ставили сами.
    public static void RestoreNow()
    {
        // A missing flag counts as not applied, so nothing is touched.
        if ((JsonFile.Bool(Settings.Snapshot(), "devToolsProxyApplied") ?? false) == false) return;
        try
        {
            ClearVars();
            Settings.Set("devToolsProxyApplied", false);
            Log.Info("Переменные окружения для Codex убраны (выход)");
        }
        catch (Exception ex) { Log.Error("Переменные окружения для Codex не убраны", ex); }
    }

    /// <summary>
    /// "supported" comes from License.HasAccess alone, not the mode, and "noProxy" lists only our
    /// entries, not the merged live value.
    /// </summary>
    public static JsonObject StateJson()
    {
        var s = Settings.Snapshot();
        return new JsonObject
        {
            ["supported"] = License.HasAccess(),
            ["enabled"] = JsonFile.Bool(s, "devToolsProxy") ?? false,
            ["applied"] = JsonFile.Bool(s, "devToolsProxyApplied") ?? false,
            ["proxyUrl"] = ProxyUrlMasked,
            ["noProxy"] = string.Join(",", NoProxyList)
        };
    }
}
