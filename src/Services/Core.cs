using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Obronix.AI.Services;

/// <summary>
/// Режим Obronix AI: включение по лицензии, выключение, оплата, восстановление по номеру платежа,
/// переход на запасной узел и уборка при выходе. Режим «paid» хранится в настройках (mode) и
/// восстанавливается при запуске. Кончился доступ при включённом режиме – прокси уходит на
/// бесплатный PAC, а LastMessage объясняет это.
/// </summary>
public static class Core
{
    public static string Mode { get; private set; } = "off";
    public static string LastMessage { get; private set; } = "";
    public static event Action? Changed;

    private const string FreeMessage = "Бесплатный режим: подписка или пробный период закончились, ИИ-сервисы открываются через бесплатный сервер Obronix Insider. Оформите подписку, чтобы вернуть полный доступ.";
    private static readonly Regex PaymentIdRe = new("^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$", RegexOptions.IgnoreCase);
    private static bool _free;
    private static int _failover;
    private static Timer? _watch;

    private static void SetMode(string mode)
    {
        Mode = mode;
        Settings.Set("mode", mode);
    }

    /// <summary>Включение: сначала лицензия (первое включение начинает пробный период), потом узел, квитанция, прокси, DNS и переменные.</summary>
    public static async Task<(PaidResult, string)> RequestPaid()
    {
        if (!License.HasAccess())
        {
            if (License.TrialUsed()) return (PaidResult.NeedPayment, $"Доступа нет: {License.Describe()}.");
            License.StartTrial();
        }
        const string reason = "включение";
        if (DateTimeOffset.UtcNow - Nodes.ChosenAt > Nodes.RepickAfter) await Nodes.Choose(reason);
        await Pass.Ensure(reason);
        var (ok, message) = await SystemProxy.Apply(Nodes.Current.PacUrl);
        if (!ok)
        {
            if (Mode != "paid") PacServer.Stop();
            return (PaidResult.Failed, message);
        }
        SetMode("paid");
        _free = false;
        LastMessage = "";
        Loopback.Ensure();
        await ObronixDns.Sync(reason, "paid");
        await DevTools.Sync(reason, "paid");
        _watch ??= new Timer(_ => { if (Mode == "paid" && !_free && !License.HasAccess()) _ = ToFree(); }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        Log.Info($"Режим включён, узел {Nodes.Current.Id}");
        Changed?.Invoke();
        return (PaidResult.Enabled, message);
    }

    /// <summary>Доступ кончился при включённом режиме: бесплатный PAC, без DNS-правил и переменных.</summary>
    private static async Task ToFree()
    {
        _free = true;
        Log.Info("Доступ закончился – переходим в бесплатный режим");
        var (ok, message) = await SystemProxy.Apply(Nodes.FreePacUrl);
        if (!ok) Log.Warn("Бесплатный режим: " + message);
        await ObronixDns.Sync("бесплатный режим", "free");
        await DevTools.Sync("бесплатный режим", "free");
        LastMessage = FreeMessage;
        Changed?.Invoke();
    }

    public static async Task Disable(string reason)
    {
        SetMode("off");
        _free = false;
        LastMessage = "";
        SystemProxy.Reset(reason);
        await ObronixDns.Sync(reason);
        await DevTools.Sync(reason);
        PacServer.Stop();
        Log.Info($"Режим выключен ({reason})");
        Changed?.Invoke();
    }

    /// <summary>Оплата пришла (опрос платежа или восстановление): из бесплатного режима – обратно на узел.</summary>
    private static void OnPaid()
    {
        if (_free) _ = RequestPaid();
        Changed?.Invoke();
    }

    public static async Task<(bool, string)> Pay(string email)
    {
        var (url, id, error) = await YooKassa.CreatePayment(email);
        if (url == null || id == null) return (false, "Платёж не создан: " + error);
        License.SetPending(id);
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("страница оплаты не открылась", ex); }
        YooKassa.StartPolling(id, () =>
        {
            Toast.Show(AppInfo.Title, $"Оплата получена – подписка действует до {License.PaidUntil()?.ToLocalTime():dd.MM.yyyy}.");
            OnPaid();
        });
        return (true, "Страница оплаты открыта в браузере. После оплаты подписка включится сама – окно можно не закрывать.");
    }

    public static async Task<(bool, string)> RestoreByPayment(string text)
    {
        var id = (text ?? "").Trim();
        if (!PaymentIdRe.IsMatch(id))
            return (false, "Номер платежа – 36 знаков: цифры, латинские буквы a–f и дефисы. Проверьте его и повторите.");
        var p = await YooKassa.GetPayment(id);
        if (p == null) return (false, "Платёж не найден или нет связи с сервером оплаты. Проверьте номер и повторите.");
        var meta = p["metadata"] as JsonObject;
        var client = meta == null ? null : JsonFile.Str(meta, "client_id");
        if (JsonFile.Str(p, "status") != "succeeded" || meta == null || JsonFile.Str(meta, "product") != YooKassa.Product || string.IsNullOrEmpty(client))
            return (false, "Этот платёж не оплачен или не относится к подписке OBRONIX AI.");
        License.SetClientId(client);
        Log.Info($"Восстановление по номеру платежа {id}");
        if (!await YooKassa.RestorePaid(true))
            return (false, "Платёж найден, но подписку по нему восстановить не удалось: срок истёк или сервер оплаты не ответил.");
        OnPaid();
        return (true, $"Подписка восстановлена, действует до {License.PaidUntil()?.ToLocalTime():dd.MM.yyyy}.");
    }

    /// <summary>
    /// Выход, обновление и удаление: снимает прокси, переменные и правила DNS синхронно.
    /// Сохранённый режим остаётся – следующий запуск его вернёт.
    /// </summary>
    public static void ExitCleanup(string reason)
    {
        try { SystemProxy.Reset(reason); } catch (Exception ex) { Log.Error("выход: прокси не снят", ex); }
        DevTools.RestoreNow();
        try { Task.Run(() => ObronixDns.Sync(reason, "off")).GetAwaiter().GetResult(); }
        catch (Exception ex) { Log.Error("выход: правила DNS не сняты", ex); }
        PacServer.Stop();
    }

    /// <summary>Текущий узел не ответил Pass.FailoverAfter раз подряд, а другой отвечает – переходим на него.</summary>
    public static void FailoverIfNeeded()
    {
        var cur = Nodes.Current;
        if (Mode != "paid" || Pass.FailRun(cur.Id) < Pass.FailoverAfter) return;
        var spare = Nodes.All.FirstOrDefault(n => n.Id != cur.Id && Pass.FailRun(n.Id) < Pass.FailoverAfter);
        if (spare == null || Interlocked.Exchange(ref _failover, 1) == 1) return;
        Log.Info($"Узел {cur.Id} не отвечает {Pass.FailRun(cur.Id)} раз подряд – переходим на {spare.Id}");
        Nodes.Pin(spare.Id);
        _ = Task.Run(async () =>
        {
            try
            {
                const string reason = "переход на запасной узел";
                var (ok, message) = await SystemProxy.Apply(Nodes.Current.PacUrl);
                if (!ok) Log.Warn("Запасной узел: " + message);
                await ObronixDns.Sync(reason);
                await DevTools.Sync(reason);
                Changed?.Invoke();
            }
            catch (Exception ex) { Log.Error("переход на запасной узел", ex); }
            finally { Interlocked.Exchange(ref _failover, 0); }
        });
    }
}
