/*
 * Exempts a fixed list of Appx package families from loopback isolation through
 * CheckNetIsolation.exe. The current exemption list is read once, and each family not already on
 * it is added. Done remembers families that are confirmed exempt, so later calls in the same
 * process skip them.
 */
namespace Obronix.AI.Services;

/// <summary>
/// WinUI-приложения при прокси Obronix получают ERROR_CONNECTION_REFUSED: по умолчанию Windows блокирует loopback
/// для прокси. Снимаем изоляцию точечно для нужных Appx-пакетов.
/// </summary>
public static class Loopback {
    private static readonly (string Name, string Family)[] Packages = {
        ("ChatGPT", "OpenAI.Codex_2p2nqsd0c76g0"),
        ("ChatGPT (Beta)", "OpenAI.CodexBeta_2p2nqsd0c76g0")
    };

    /// <summary>
    /// Shared by all calls and guarded with lock. A family is added only after it is confirmed
    /// exempt, so a failed attempt is retried on the next Ensure.
    /// </summary>
    private static readonly HashSet<string> Done = new();

    public static void Ensure() {
        string tool = Proc.Sys("CheckNetIsolation.exe");
        string list = Proc.Run(tool, "LoopbackExempt -s", 20000).StdOut;
        foreach (var (name, pfn) in Packages) {
            lock (Done) if (Done.Contains(pfn)) continue;
            // A case-insensitive substring match against the list read before the loop.
            if (list.Contains(pfn, StringComparison.OrdinalIgnoreCase)) {
                Log.Info($"Изоляция loopback для {name} ({pfn}) уже снята");
                lock (Done) Done.Add(pfn);
                continue;
            }
            // A nonzero exit code leaves the family out of Done and only logs the tool's output.
            var r = Proc.Run(tool, "LoopbackExempt -a -n=" + pfn, 20000);
            if (r.Code == 0) {
                lock (Done) Done.Add(pfn);
                Log.Info("Изоляция loopback снята для " + pfn);
            } else {
                Log.Warn("Не удалось снять изоляцию loopback для " + pfn + ": " + r.Text);
            }
        }
    }
}
