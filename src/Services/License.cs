/*
 * Keeps the app's access state in JSON files in the data folder: trial and subscription state in
 * license.json, a register of already-applied payment ids, a pending payment, and a persistent
 * client id. Readers reparse the file on every call, so each answer reflects the current file
 * contents. Every license change goes through Write, which merges a patch into the stored object
 * under a shared lock. In that merge the expiry date never moves back, an active paid flag cannot
 * be cleared and trialUsed never reverts to false. ApplyPayment combines SavePaid with the
 * register, so one payment id extends access once.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Obronix.AI.Services;

/// <summary>
/// Проверка лицензии: пробный период и подписка хранятся в license.json.
///
/// Пробный период и подписка живут раздельно: после окончания подписки
/// снова получить бесплатный пробный период уже нельзя.
/// </summary>
public static class License
{
    public const int BaseTrialDays = 3;
    public const int PaidDays = 31;
    private const double Day = 86400000;

    /// <summary>Длительность пробного периода, дни.</summary>
    public static int TrialDays => BaseTrialDays;

    /// <summary>На сколько дней продлить уже идущий пробный период.</summary>
    public static int TrialPromo
    {
        // Gives 0 while TrialDays is at most BaseTrialDays; otherwise gives TrialDays itself, for
        // example 5 when TrialDays is 5 and BaseTrialDays is 3.
        get { var p = TrialDays - BaseTrialDays; return p <= 0 ? 0 : TrialDays; }
    }

    private static string LicensePath => AppInfo.Data("license.json");
    private static string AppliedPath => AppInfo.Data("applied-payments.json");
    private static string PaymentsPath => AppInfo.Data("payments.json");
    private static readonly object Gate = new();

    public static string DiagLicense => "real";

    // ---------------------------------------------------------------
    // Хранилище license.json
    // ---------------------------------------------------------------
    private static JsonObject Read() => JsonFile.Read(LicensePath);

    /// <summary>Для проверки файла лицензии: ok / missing / corrupt.</summary>
    public static string FileState()
    {
        bool existed;
        // TryRead returns null both for an absent file and an unreadable one, and existed tells
        // the two apart.
        var o = JsonFile.TryRead(LicensePath, out existed);
        if (o != null) return "ok";
        return existed ? "corrupt" : "missing";
    }

    private static DateTime? Date(JsonObject o, string key)
    {
        var s = JsonFile.Str(o, key);
        if (s == null) return null;
        // Stored strings are read as UTC in invariant culture; a missing key or an unparseable
        // string both give null, which callers treat as no date.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;
    }

    public static bool IsPaid()
    {
        var o = Read();
        // Access is paid only when the flag is true and a parseable expiry lies in the future, so
        // an expired subscription keeps paid=true on disk but fails here.
        return JsonFile.Bool(o, "paid") == true
            && Date(o, "expiryDate") is { } end
            && DateTime.UtcNow < end;
    }

    public static bool EverPaid() => JsonFile.Bool(Read(), "paid") == true;
    public static bool TrialUsed() => JsonFile.Bool(Read(), "trialUsed") == true;

    private static double GrantedTrialDays(JsonObject o)
    {
        var d = JsonFile.Num(o, "trialDays");
        // A missing, zero or negative trialDays falls back to BaseTrialDays.
        return d > 0 ? d.Value : BaseTrialDays;
    }

    public static DateTime? TrialEnd()
    {
        var o = Read();
        if (Date(o, "trialStartDate") is not { } start) return null;
        return start.AddDays(GrantedTrialDays(o));
    }

    public static bool TrialActive() => TrialEnd() is { } end && DateTime.UtcNow < end;

    /// <summary>Есть ли доступ к приложению.</summary>
    public static bool HasAccess() => IsPaid() || TrialActive();

    public static int TrialDaysLeft()
    {
        if (TrialEnd() is not { } end) return 0;
        // Partial days round up, so 1.2 days remaining shows as 2; a past end gives 0.
        return Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays));
    }

    public static DateTime? PaidUntil() => Date(Read(), "expiryDate");

    public static int PaidDaysLeft()
    {
        if (PaidUntil() is not { } end) return 0;
        return Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays));
    }

    public static int PromoMark()
    {
        var v = JsonFile.Num(Read(), "trialPromo");
        // Only a positive whole number counts; 2.5 or a missing value gives 0.
        return v is > 0 and var d && d == Math.Floor(d) ? (int)d : 0;
    }

    /// <summary>Каждая запись перечитывает файл и сливает изменения с тем, что в нём уже есть.</summary>
    public static void Write(Action<JsonObject> patch)
    {
        lock (Gate)
        {
            // The lock serializes writers within this process, and the file is reread here so the
            // patch merges with the latest contents.
            var o = JsonFile.TryRead(LicensePath, out var existed);
            if (o == null && existed)
            {
                // A corrupt file is copied under a timestamped name before being replaced by a
                // fresh object; a failed copy is ignored.
                try { File.Copy(LicensePath, AppInfo.Data($"license.bad.{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.json")); } catch { }
            }
            o ??= new JsonObject();
            var p = new JsonObject();
            patch(p);

            var cur = Date(o, "expiryDate");
            var req = Date(p, "expiryDate");
            // Example: stored expiry 10 days ahead and a patch from StartTrial ending 3 days ahead
            // keeps the 10-day date, so starting a trial cannot shorten a subscription.
            var chosen = cur == null ? req : (req == null ? cur : (cur.Value > req.Value ? cur.Value : req.Value));
            // Назад дату не переводим: берётся более поздний из двух сроков.
            string expiry = chosen == null ? JsonFile.Str(o, "expiryDate")! : Iso(chosen.Value);
            // While the stored subscription is still running, paid stays true whatever the patch
            // says; otherwise the patch's value wins, then the stored one.
            bool? paid = (JsonFile.Bool(o, "paid") == true && cur is { } ce && DateTime.UtcNow < ce)
                ? true
                : JsonFile.Bool(p, "paid") ?? JsonFile.Bool(o, "paid");
            bool trialUsed = JsonFile.Bool(o, "trialUsed") == true || JsonFile.Bool(p, "trialUsed") == true;

            var merged = (JsonObject)o.DeepClone();
            // Values are cloned because a JsonNode already attached to the patch object cannot be
            // attached to another parent.
            foreach (var kv in p) merged[kv.Key] = kv.Value?.DeepClone();
            if (expiry != null) merged["expiryDate"] = expiry;
            if (paid != null) merged["paid"] = paid;
            merged["trialUsed"] = trialUsed;
            // The three merged fields are written after the overlay so they replace the raw patch
            // values.
            merged["updatedAt"] = Iso(DateTime.UtcNow);

            try { JsonFile.Write(LicensePath, merged); }
            catch (Exception ex) { Log.Error("Не удалось сохранить license.json", ex); }
        }
    }

    /// <summary>
    /// Fixed-width millisecond UTC text, which lets PassPayments order these timestamps by plain
    /// string comparison.
    /// </summary>
    public static string Iso(DateTime d) =>
        d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------
    // Переходы состояния
    // ---------------------------------------------------------------
    public static void StartTrial()
    {
        var start = DateTime.UtcNow;
        Log.Info($"Запуск пробного периода на {TrialDays} дн.");
        Write(p =>
        {
            p["paid"] = false;
            p["trialUsed"] = true;
            p["trialDays"] = TrialDays;
            p["trialStartDate"] = Iso(start);
            p["expiryDate"] = Iso(start.AddDays(TrialDays));
            // With TrialPromo at 0 no promo mark is written, so ApplyTrialPromo can later apply a
            // promo that appears.
            if (TrialPromo > 0) { p["trialPromo"] = TrialPromo; p["trialPromoAt"] = Iso(start); }
        });
    }

    public static bool ApplyTrialPromo()
    {
        // A stored paid flag refuses the extension even after the subscription expires, and an
        // equal PromoMark means this promo was already applied.
        if (TrialPromo == 0 || !TrialUsed() || IsPaid()) return false;
        var s = Read();
        if (JsonFile.Bool(s, "paid") == true) return false;
        if (PromoMark() == TrialPromo) return false;
        var end = TrialEnd();
        var extendFrom = end is { } e && DateTime.UtcNow < e;
        // Example: trial ends in 1 day and the promo is 5 days, so the new end is 6 days ahead; an
        // expired trial instead runs 5 days from now.
        var newEnd = (extendFrom ? end!.Value : DateTime.UtcNow).AddDays(TrialPromo);
        Write(p =>
        {
            p["trialUsed"] = true;
            p["trialDays"] = TrialPromo;
            // The start is set back from the new end by the promo length so that TrialEnd,
            // computed as start plus trialDays, lands exactly on newEnd.
            p["trialStartDate"] = Iso(newEnd.AddDays(-TrialPromo));
            p["expiryDate"] = Iso(newEnd);
            p["trialPromo"] = TrialPromo;
            p["trialPromoAt"] = Iso(DateTime.UtcNow);
        });
        Log.Info($"Пробный период продлён на {TrialPromo} дн. ({(extendFrom ? "к текущему сроку" : "от сегодня")}), до {Iso(newEnd)}");
        return true;
    }

    public static void SavePaid()
    {
        var start = DateTime.UtcNow;
        // PaidUntil reads the shared expiryDate, so a purchase made during a running trial also
        // starts counting from the trial's end; 10 days left gives 41 days from now.
        if (PaidUntil() is { } cur && cur > start) start = cur; // досрочное продление не теряет дни
        var exp = start.AddDays(PaidDays);
        Write(p =>
        {
            p["paid"] = true;
            p["trialUsed"] = true;
            p["purchaseDate"] = Iso(DateTime.UtcNow);
            p["expiryDate"] = Iso(exp);
        });
    }

    public static void SetPaidUntil(DateTime until)
    {
        // Because Write keeps the later expiry, an until earlier than the stored date sets the
        // paid flag but leaves the date unchanged.
        Write(p =>
        {
            p["paid"] = true;
            p["trialUsed"] = true;
            p["expiryDate"] = Iso(until);
        });
    }

    // ---------------------------------------------------------------
    // Реестр применённых платежей (дедупликация)
    // ---------------------------------------------------------------
    /// <summary>Словарь "id платежа → дата применения".</summary>
    public static Dictionary<string, string> Applied()
    {
        var o = JsonFile.Read(AppliedPath);
        var d = new Dictionary<string, string>();
        if (o["applied"] is JsonObject obj)
            foreach (var kv in obj)
                d[kv.Key] = (kv.Value as JsonValue) is { } v && v.TryGetValue<string>(out var s) ? s : "";
        return d;
    }

    public static bool IsApplied(string id) => Applied().ContainsKey(id);

    public static void MarkApplied(string id)
    {
        lock (Gate)
        {
            var o = JsonFile.Read(AppliedPath);
            var applied = o["applied"] as JsonObject ?? new JsonObject();
            // A repeated id returns without writing, keeping its first timestamp.
            if (applied.ContainsKey(id)) return;
            applied[id] = Iso(DateTime.UtcNow);
            // The node is cloned before being reattached because it may still belong to o.
            o["applied"] = applied.DeepClone();
            try { JsonFile.Write(AppliedPath, o); }
            catch (Exception ex) { Log.Error("Не удалось сохранить applied-payments.json", ex); }
        }
    }

    /// <summary>
    /// Применяет платёж один раз: уже применённый id не продлевает доступ
    /// повторно. Возвращает, было ли продление.
    /// </summary>
    public static bool ApplyPayment(string id)
    {
        // An empty or null id skips deduplication and always extends; the id is recorded only
        // after SavePaid has written.
        if (!string.IsNullOrEmpty(id) && IsApplied(id)) return false;
        SavePaid();
        if (!string.IsNullOrEmpty(id)) MarkApplied(id);
        return true;
    }

    // ---------------------------------------------------------------
    // Ожидающий платёж и история платежей
    // ---------------------------------------------------------------
    public static string? PendingId()
    {
        var o = JsonFile.Read(PaymentsPath)["pending"] as JsonObject;
        return o == null ? null : JsonFile.Str(o, "id");
    }

    public static void SetPending(string id)
    {
        var o = JsonFile.Read(PaymentsPath);
        o["pending"] = new JsonObject { ["id"] = id, ["createdAt"] = Iso(DateTime.UtcNow) };
        try { JsonFile.Write(PaymentsPath, o); }
        catch (Exception ex) { Log.Error("Не удалось сохранить payments.json", ex); }
    }

    public static void ClearPending()
    {
        var o = JsonFile.Read(PaymentsPath);
        if (!o.ContainsKey("pending")) return;
        o.Remove("pending");
        try { JsonFile.Write(PaymentsPath, o); }
        catch (Exception ex) { Log.Error("Не удалось сохранить payments.json", ex); }
    }

    /// <summary>Применённые платёжные id, начиная с последних, + ждущий; не больше 20.</summary>
    public static List<string> PassPayments()
    {
        var ordered = Applied()
            .OrderByDescending(kv => kv.Value, StringComparer.Ordinal)
            .Select(kv => kv.Key)
            .ToList();
        var pend = PendingId();
        // The pending id goes first unless it is already in the applied list, and the result is
        // capped at 20 ids.
        if (pend != null && !ordered.Contains(pend)) ordered.Insert(0, pend);
        return ordered.Take(20).ToList();
    }

    // ---------------------------------------------------------------
    // client.json — идентификатор клиента
    // ---------------------------------------------------------------
    private static string ClientPath => AppInfo.Data("client.json");

    public static string ClientId()
    {
        // The lock keeps two concurrent first calls in this process from each generating an id; if
        // saving fails, the next call generates another one.
        lock (Gate)
        {
            var s = JsonFile.Str(JsonFile.Read(ClientPath), "clientId");
            if (!string.IsNullOrEmpty(s)) return s;
            var fresh = Guid.NewGuid().ToString();
            try { JsonFile.Write(ClientPath, new JsonObject { ["clientId"] = fresh }); } catch { }
            return fresh;
        }
    }

    /// <summary>Применяет id покупателя, найденный при восстановлении.</summary>
    public static void SetClientId(string id)
    {
        lock (Gate)
        {
            var cur = JsonFile.Str(JsonFile.Read(ClientPath), "clientId");
            var o = new JsonObject { ["clientId"] = id, ["restoredAt"] = Iso(DateTime.UtcNow) };
            // The replaced id is kept only when it was non-empty and differs; unlike the other
            // writers, a write failure here propagates to the caller.
            if (cur is { Length: > 0 } && cur != id) o["previousClientId"] = cur;
            JsonFile.Write(ClientPath, o);
        }
    }

    public static string Describe()
    {
        string text;
        // Checks run in priority order: a running subscription first, then a running trial, then
        // an expired subscription, and only then the trial's state.
        if (IsPaid()) text = $"подписка до {PaidUntil():dd.MM.yyyy}";
        else if (TrialActive()) text = $"пробный период, осталось {TrialDaysLeft()} дн.";
        else text = EverPaid() ? "подписка закончилась"
            : (!TrialUsed() ? "пробный период ещё не начат" : "пробный период закончился");
        return text;
    }
}
