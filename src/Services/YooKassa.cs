/*
 * Talks to the YooKassa payments API through Net.Direct, using Basic credentials built from ShopId
 * and ShopKey. CreatePayment posts a payment whose receipt and metadata tie it to this client id
 * and Product. StartPolling then reads its status every five seconds until it succeeds, is
 * canceled or an hour passes; on success it updates License and invalidates Pass. ResumePending
 * picks up the id License still holds as pending, and RestorePaid rebuilds paid and expiry dates
 * from matching succeeded payments. Pollers is shared across threads and guarded by locking on
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Obronix.AI.Services;

/// <summary>Оплата подписки через ЮKassa: создание платежа, проверка статуса и восстановление оплаты.</summary>
public static class YooKassa
{
    /// <summary>
    /// Sent as text both as the payment amount and as the receipt item amount, so the two totals
    /// agree.
    /// </summary>
    public const string Price = "199.00";
    /// <summary>
    /// Written into each payment's metadata and required by Matches, so only payments created here
    /// count when restoring.
    /// </summary>
    public const string Product = "obronix_ai_subscription";
    const string Api = "https://api.yookassa.ru/v3/payments";

    /// <summary>
    /// Maps a payment id to the cancellation source of its running poll, so a repeated StartPolling
    /// for that id returns without starting a second loop.
    /// </summary>
    static readonly Dictionary<string, CancellationTokenSource> Pollers = new();

    /// <summary>
    /// Builds a fresh message for every call with Basic credentials "ShopId:ShopKey" encoded as
    /// UTF-8 then Base64; request messages cannot be resent, so callers dispose each one.
    /// </summary>
    static HttpRequestMessage Req(HttpMethod m, string url) => new(m, url)
    {
        Headers =
        {
            Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Secrets.ShopId + ":" + Secrets.ShopKey)))
        }
    };

    public static async Task<JsonObject?> GetPayment(string id) => (await FetchPayment(id)).Item1;

    /// <summary>
    /// A non-success response gives null with its status code, while any exception is logged and
    /// gives null with code 0, so callers can tell no answer from a refusal.
    /// </summary>
    public static async Task<(JsonObject?, int)> FetchPayment(string id)
    {
        try
        {
            // The id is escaped because it becomes a path segment of the URL.
            using var r = Req(HttpMethod.Get, Api + "/" + Uri.EscapeDataString(id));
            using var resp = await Net.Direct.SendAsync(r);
            if (!resp.IsSuccessStatusCode) return (null, (int)resp.StatusCode);
            return (JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject, (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            Log.Error("ЮKassa: платёж не получен " + id, ex);
            return (null, 0);
        }
    }

    /// <summary>Создаёт платёж. Возвращает адрес страницы оплаты, id платежа и текст ошибки.</summary>
    public static async Task<(string?, string?, string?)> CreatePayment(string email)
    {
        var body = new JsonObject
        {
            ["amount"] = new JsonObject { ["value"] = Price, ["currency"] = "RUB" },
            ["description"] = "Подписка на Режим Obronix AI",
            ["capture"] = true,
            ["confirmation"] = new JsonObject { ["type"] = "redirect", ["return_url"] = "https://www.vendor.example/" }
        };
        // The receipt carries the customer email and a single item that mirrors the whole payment.
        var receipt = new JsonObject { ["customer"] = new JsonObject { ["email"] = email } };
        JsonNode item = new JsonObject
        {
            ["description"] = "Подписка на Режим Obronix AI",
            ["quantity"] = "1.00",
            ["amount"] = new JsonObject { ["value"] = Price, ["currency"] = "RUB" },
            ["vat_code"] = 1,
            ["payment_mode"] = "full_payment",
            ["payment_subject"] = "service"
        };
        receipt["items"] = new JsonArray(item);
        body["receipt"] = receipt;
        // client_id and product are what Matches later checks to recognise this client's payments.
        body["metadata"] = new JsonObject { ["product"] = Product, ["client_id"] = License.ClientId() };

        try
        {
            Log.Info("Создаём платёж в ЮKassa...");
            using var r = Req(HttpMethod.Post, Api);
            // A new key on every call means a repeated CreatePayment makes a separate payment
            // rather than returning the first one.
            r.Headers.Add("Idempotence-Key", Guid.NewGuid().ToString());
            r.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await Net.Direct.SendAsync(r);
            // The body is parsed before the status check so an error description can be shown; a
            // body that is not JSON throws and ends in the general catch with its message.
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject;
            if (!resp.IsSuccessStatusCode)
            {
                string? desc = json != null ? JsonFile.Str(json, "description") : null;
                Log.Warn($"ЮKassa: платёж не создан, код {(int)resp.StatusCode} {desc}");
                // Prefers the server's description; without one the text is e.g. "сервер ответил
                // 401".
                return (null, null, desc ?? $"сервер ответил {(int)resp.StatusCode}");
            }
            string? id = json != null ? JsonFile.Str(json, "id") : null;
            var confirmation = json?["confirmation"] as JsonObject;
            string? url = confirmation == null ? null : JsonFile.Str(confirmation, "confirmation_url");
            Log.Info("ЮKassa: платёж " + id + " создан, статус " + (json != null ? JsonFile.Str(json, "status") : null));
            // A success response without an id or confirmation URL is still treated as a failure.
            if (id == null || url == null) return (null, null, "не получен адрес страницы оплаты");
            return (url, id, null);
        }
        catch (TaskCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException and are reported without
            // logging.
            return (null, null, "сервер не ответил");
        }
        catch (HttpRequestException ex)
        {
            Log.Error("ЮKassa: платёж не создан", ex);
            return (null, null, "нет связи с сервером оплаты");
        }
        catch (Exception ex)
        {
            Log.Error("ЮKassa: платёж не создан", ex);
            return (null, null, ex.Message);
        }
    }

    /// <summary>Раз в 5 секунд, не дольше часа, проверяет статус платежа.</summary>
    public static void StartPolling(string id, Action onSucceeded, Action? onCanceled = null)
    {
        // The existence check and the insert take the lock separately.
        lock (Pollers)
        {
            if (Pollers.ContainsKey(id)) return;
        }
        // The source cancels itself after one hour, which makes the pending delay throw and ends
        // the loop.
        var cts = new CancellationTokenSource(TimeSpan.FromHours(1));
        lock (Pollers)
        {
            Pollers[id] = cts;
        }
        Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // The delay also comes before the first check, so status is first read five
                    // seconds after the call.
                    await Task.Delay(5000, cts.Token);
                    // A failed fetch gives a null status and the loop simply waits for the next
                    // round.
                    var p = await GetPayment(id);
                    string? status = p == null ? null : JsonFile.Str(p, "status");
                    if (status == "succeeded")
                    {
                        // The pending id is cleared before the payment is applied.
                        License.ClearPending();
                        License.ApplyPayment(id);
                        Pass.Invalidate("новая оплата");
                        Log.Info("ЮKassa: платёж " + id + " оплачен");
                        onSucceeded();
                        return;
                    }
                    if (status == "canceled")
                    {
                        License.ClearPending();
                        Log.Info("ЮKassa: платёж " + id + " отменён");
                        onCanceled?.Invoke();
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log.Error("ЮKassa: проверка оплаты", ex);
            }
            finally
            {
                // The entry is removed however the loop ends, so a later StartPolling for this id
                // can start again.
                lock (Pollers)
                {
                    Pollers.Remove(id);
                }
            }
        });
    }

    /// <summary>Проверяет платёж, не завершённый в прошлый запуск.</summary>
    public static async Task ResumePending(Action onSucceeded)
    {
        string? id = License.PendingId();
        // Nothing is pending, so nothing is checked.
        if (id == null) return;
        Log.Info("Обнаружен незавершённый платёж, проверяем статус: " + id);
        var p = await GetPayment(id);
        string? status = p == null ? null : JsonFile.Str(p, "status");
        if (status == "succeeded")
        {
            License.ClearPending();
            License.ApplyPayment(id);
            Pass.Invalidate("оплата найдена при запуске");
            onSucceeded();
        }
        else if (status == "canceled")
        {
            License.ClearPending();
        }
        else
        {
            // Any other status, including a failed fetch, hands over to polling with no cancel
            // callback.
            StartPolling(id, onSucceeded, null);
        }
    }

    /// <summary>Оплаченные платежи этого клиента: id и время оплаты.</summary>
    public static async Task<List<(string, DateTime)>> Matches(string clientId, bool deep, IEnumerable<string> extra)
    {
        // seen drops duplicates across list pages and the extra ids fetched afterwards.
        var seen = new HashSet<string>();
        var res = new List<(string, DateTime)>();

        void Take(JsonObject? p)
        {
            if (p == null || JsonFile.Str(p, "status") != "succeeded") return;
            var meta = p["metadata"] as JsonObject;
            // Only payments whose metadata carries this client id and Product are kept.
            if ((meta != null ? JsonFile.Str(meta, "client_id") : null) != clientId || JsonFile.Str(meta!, "product") != Product) return;
            string? id = JsonFile.Str(p, "id");
            if (string.IsNullOrEmpty(id) || !seen.Add(id)) return;
            // captured_at is preferred over created_at; a missing or unparsable time becomes the
            // current UTC time, so such a payment counts as just paid.
            string? at = JsonFile.Str(p, "captured_at") ?? JsonFile.Str(p, "created_at");
            DateTime when = at != null && DateTime.TryParse(at, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) ? dt : DateTime.UtcNow;
            res.Add((id, when));
        }

        string? cursor = null;
        string? oldest = null;
        // Deep scans stop after 20 pages of up to 100 payments, at most 2000; without deep only
        // one page is read.
        int pages = 0;
        try
        {
            do
            {
                // The cursor from the previous page continues the listing; the first request has
                // none.
                string url = Api + "?limit=100&status=succeeded" + (cursor != null ? "&cursor=" + Uri.EscapeDataString(cursor) : "");
                using var r = Req(HttpMethod.Get, url);
                using var resp = await Net.Direct.SendAsync(r);
                if (!resp.IsSuccessStatusCode)
                {
                    Log.Warn($"restore: список платежей ЮKassa – код {(int)resp.StatusCode}");
                    break;
                }
                // A body that is not a JSON object ends the scan, keeping what was collected so
                // far.
                if (JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is not JsonObject page) break;
                if (page["items"] is JsonArray items)
                {
                    foreach (var p in items)
                    {
                        Take(p as JsonObject);
                        // oldest keeps the last non-null created_at seen and is used only in the
                        // log line.
                        oldest = (p is JsonObject o ? JsonFile.Str(o, "created_at") : null) ?? oldest;
                    }
                }
                cursor = JsonFile.Str(page, "next_cursor");
                pages++;
            }
            while (deep && cursor != null && pages < 20);
        }
        catch (Exception ex)
        {
            Log.Error("restore: список платежей ЮKassa недоступен", ex);
        }
        if (deep)
            Log.Info($"restore: просмотрено страниц списка ЮKassa: {pages}{(cursor != null ? " (предел)" : "")}, до {oldest ?? "—"}");
        // Ids not found in the listing, such as payments older than the scanned pages, are fetched
        // one by one.
        foreach (var id in extra.Where(i => !seen.Contains(i)).ToList())
            Take(await GetPayment(id));
        return res;
    }

    /// <summary>Восстанавливает подписку по последней оплате, если её срок ещё не истёк.</summary>
    public static async Task<bool> RestorePaid(bool deep = false)
    {
        // Ids License already applied, plus the pending one, are checked directly even if the list
        // scan misses them.
        var known = new HashSet<string>(License.Applied().Keys);
        string? pending = License.PendingId();
        if (pending != null) known.Add(pending);
        var found = await Matches(License.ClientId(), deep, known);
        if (found.Count == 0) return false;
        // The newest payment sets the period: one captured 10 days ago gives an expiry 21 days
        // from now.
        DateTime latest = found.Max(m => m.Item2);
        DateTime exp = latest.AddDays(31);
        if (exp <= DateTime.UtcNow)
        {
            Log.Info("restore: найден платёж, но срок уже истёк – не восстанавливаем");
            return false;
        }
        License.Write(p =>
        {
            p["paid"] = true;
            p["trialUsed"] = true;
            p["purchaseDate"] = License.Iso(latest);
            p["expiryDate"] = License.Iso(exp);
        });
        // Every found id goes to MarkApplied, older ones included, not only the latest.
        foreach (var m in found) License.MarkApplied(m.Item1);
        Pass.Invalidate("подписка восстановлена");
        Log.Info("Лицензия восстановлена из ЮKassa, действует до " + License.Iso(exp));
        return true;
    }
}
