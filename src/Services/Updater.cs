using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Obronix.AI.Services
{
    // Самообновление лаунчера из своего канала dl.obronix.org (с зеркалом dl.obronix.ru), без GitHub.
    // Файл версии подписан ECDSA, открытый ключ вшит ниже. Неподписанному файлу версии не доверяем.
    // Установщик проверяется по размеру и sha256 из подписанного файла версии.
    public static class Updater
    {
        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+1rgTdzE5/Tp8HUmZS+vA52BgJdvVorI4FaGZJqDCmz6ml36+8fMfJyOamhfJF3N/brwZ43R8Uk34xawtvftUQ==";
        // Имя файла версии по умолчанию. Настройка updateManifest может задать другое, только по шаблону NameRe.
        private const string ManifestName = "obronix-ai-update.json";
        private static readonly string[] Bases = ["https://dl.obronix.org/download/", "https://dl.obronix.ru/download/"];
        // Контракт файла обновления: имена и ссылки только наши, иначе отбрасываем.
        private static readonly Regex NameRe = new("^obronix-ai-update(?:-[a-z0-9]{1,20})?\\.json$");
        private static readonly Regex InstallerUrlRe = new(@"^https://dl\.obronix\.(?:org|ru)/download/(?:test/)?OBRONIX_AI_(?:Trial30_)?Setup_[0-9.]+(?:-[a-z0-9]+)?\.exe$");

        // Подписчики (окно лаунчера, центр обновления) узнают об изменениях через это событие.
        public static event Action Changed;
        public static UpdateInfo Available { get; private set; }
        public static string State { get; private set; } = "";        // что происходит, показывается во вкладке
        public static string ReadyFile { get; private set; }          // путь скачанного и проверенного установщика

        private static string Dir => Path.Combine(Path.GetTempPath(), "obronix-ai-update");
        // Текущей считается версия приложения.
        public static Version Current => Version.TryParse(AppInfo.Version, out var v) ? v : new Version(0, 0);
        private static int _busy;
        private static System.Threading.Timer _timer;

        public static void Start() =>
            _timer = new System.Threading.Timer(_ => _ = Check("по расписанию"), null,
                TimeSpan.FromMinutes(2), TimeSpan.FromHours(6));

        // Имя файла версии: из настройки updateManifest, если оно подходит под шаблон, иначе по умолчанию.
        private static string Manifest
        {
            get
            {
                var name = JsonFile.Str(Settings.Snapshot(), "updateManifest");
                return name is null || !NameRe.IsMatch(name) ? ManifestName : name;
            }
        }

        // Сверяет оболочку и подпись, ПОЛЕЗНУЮ НАГРУЗКУ отдаёт наружу ТОЛЬКО ПОСЛЕ подписи. Так подделанный пакет
        // вообще не разбирается по полям и его не видно ни в логах, ни на вкладке: виден только факт отбрасывания.
        public static UpdateInfo Parse(string envelope)
        {
            // Оболочка: {"payload": "<base64 от utf8-json>", "sig": "<base64 DER-подписи>"}.
            // Чужой JSON оболочки отбрасывается сразу, без попытки чего-то разобрать по полям.
            if (JsonNode.Parse(envelope) is not JsonObject env) { return null; }
            var payload = JsonFile.Str(env, "payload");
            var sig = JsonFile.Str(env, "sig");
            if (payload is null || sig is null) { return null; }

            var json = Convert.FromBase64String(payload);
            var s = Convert.FromBase64String(sig);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(json, s, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                Log.Warn("Обновление: подпись файла версии неверна – игнорирую");
                return null;
            }

            if (JsonNode.Parse(Encoding.UTF8.GetString(json)) is not JsonObject p) { return null; }
            if (JsonFile.Num(p, "v") != 1) { return null; }                        // теперь уже подписанное, но не наше
            if (!Version.TryParse(JsonFile.Str(p, "version"), out var v)) { return null; }
            var url = JsonFile.Str(p, "url");
            if (url is null || !InstallerUrlRe.IsMatch(url)) { return null; }
            var mir = JsonFile.Str(p, "mirror");
            string mirror = mir is not null && InstallerUrlRe.IsMatch(mir) ? mir : null;
            var hash = (JsonFile.Str(p, "sha256") ?? "").ToLowerInvariant();
            if (!Regex.IsMatch(hash, "^[0-9a-f]{64}$") || JsonFile.Num(p, "size") is not double size || size <= 0) { return null; }
            return new UpdateInfo(v, url, mirror, (long)size, hash,
                (int)Math.Clamp(JsonFile.Num(p, "percent") ?? 100, 0, 100), JsonFile.Str(p, "notes") ?? "");
        }

        // Процентный выкат: «процент» в версии раздаёт обновление только части установок, доля от кода машины.
        // Доля стабильна: при перепроверках одна и та же установка попадает в неё или нет, 100% – всем.
        private static bool InRollout(int percent)
        {
            if (percent >= 100) { return true; }
            var h = Convert.ToInt32(Pass.MachineHash()[..4], 16);   // 16 бит, mod 100 даёт долю с точностью до процента
            return h % 100 < percent;
        }

        // Проверка: файл версии берётся с основного домена, не отдался – со второго.
        // Сетевые ошибки не показываются, только в лог; следующая попытка – по расписанию раз в 6 часов.
        public static async Task Check(string reason)
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1) { return; }
            try
            {
                UpdateInfo info = null;
                foreach (var b in Bases)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                        // Метка времени на ru: HTTP-кэш хостинга долго хранит этот файл, метка меняется раз в 10 минут,
                        // так что в худшем случае файл даётся из кэша не дольше них.
                        var u = b + Manifest + (b.Contains(".ru/") ? $"?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 600}" : "");
                        info = Parse(await Net.Direct.GetStringAsync(u, cts.Token));
                        if (info is not null) { break; }
                    }
                    catch (Exception ex) { Log.Warn($"Обновление ({reason}): {b} недоступен: {ex.Message}"); }
                }
                if (info is null) { return; }

                if (info.Version <= Current)
                {
                    if (Available is not null) { Available = null; Changed?.Invoke(); }   // обновление уже поставлено
                    return;
                }
                if (!InRollout(info.Percent))
                {
                    Log.Info($"Обновление: {info.Version} есть, но эта установка не в доле раздачи ({info.Percent} %)");
                    return;
                }

                var fresh = Available?.Version != info.Version;
                Available = info;
                if (fresh)
                {
                    Log.Info($"Обновление ({reason}): доступна версия {info.Version}");
                    ReadyFile = null;
                    State = "скачиваю";
                    Changed?.Invoke();
                }
                if (ReadyFile is null) { await Download(info); }
            }
            catch (Exception ex) { Log.Error("Обновление: проверка", ex); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        private static async Task Download(UpdateInfo info)
        {
            Directory.CreateDirectory(Dir);
            var dst = Path.Combine(Dir, $"OBRONIX_AI_Setup_{info.Version}.exe");
            if (File.Exists(dst) && await Verify(dst, info)) { Ready(dst, info); return; }

            foreach (var url in new[] { info.Url, info.Mirror })
            {
                if (url is null) { continue; }
                var tmp = dst + ".part";
                try
                {
                    using var http = Net.Make(TimeSpan.FromMinutes(15));
                    using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var src = await resp.Content.ReadAsStreamAsync())
                        using (var fs = File.Create(tmp))
                            await src.CopyToAsync(fs);
                    }
                    if (!await Verify(tmp, info))                                     // реальный контроль: размер и sha256
                    {
                        Log.Warn($"Обновление: файл с {url} не совпал по размеру или sha256 – отбрасываю");
                        File.Delete(tmp);
                        continue;
                    }
                    File.Move(tmp, dst, true);
                    Ready(dst, info);
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warn($"Обновление: не скачалось с {url}: {ex.Message}");
                    try { File.Delete(tmp); } catch { }
                }
            }
            State = "не скачалось – повторю позже";
            Changed?.Invoke();
        }

        private static void Ready(string dst, UpdateInfo info)
        {
            ReadyFile = dst;
            State = "готово к установке";
            Log.Info($"Обновление: {info.Version} скачано и проверено");
            Changed?.Invoke();
            if (JsonFile.Str(Settings.Snapshot(), "updateToasted") != info.Version.ToString())
            {
                Settings.Set("updateToasted", info.Version.ToString());
                Toast.Show("OBRONIX AI", $"Доступна версия {info.Version}. Откройте OBRONIX AI и нажмите «Обновить».");
            }
        }

        private static async Task<bool> Verify(string path, UpdateInfo info)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length != info.Size) { return false; }   // дешёвая проверка первой
            using var fs = File.OpenRead(path);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
            return hash == info.Sha256;
        }

        // Ставит скачанное: отпустить ресурсы, запустить установщик тихо, всё остальное сделает сам установщик.
        public static async Task<(bool ok, string message)> Install()
        {
            var info = Available;
            var file = ReadyFile;
            if (info is null || file is null) { return (false, "Обновление ещё не скачано."); }
            if (!await Verify(file, info))         // повторно перед запуском: мало ли что
            {
                ReadyFile = null;
                return (false, "Скачанный файл повреждён – скачаю заново.");
            }
            Log.Info($"Обновление: устанавливаю {info.Version}");
            await Task.Run(() => Core.ExitCleanup("обновление приложения"));
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file,
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /relaunch=1") { UseShellExecute = false });
            }
            catch (Exception ex) { Log.Error("Обновление: установщик не запустился", ex); return (false, "Установщик не запустился: " + ex.Message); }
            return (true, $"Устанавливаю версию {info.Version} – OBRONIX AI перезапустится сам.");
        }

        // Остатки скачек не копятся: файлы в папке обновлений удаляются.
        public static void CleanupOld()
        {
            try
            {
                if (!Directory.Exists(Dir)) { return; }
                foreach (var f in Directory.GetFiles(Dir))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>Версия из подписанного файла: адрес установщика, зеркало, размер, sha256, доля раздачи и заметки.</summary>
    public sealed record UpdateInfo(Version Version, string Url, string Mirror, long Size, string Sha256, int Percent, string Notes);
}
