namespace Obronix.AI.Services;

/// <summary>
/// Снимает для приложений ChatGPT из Microsoft Store изоляцию loopback,
/// иначе им закрыт доступ к 127.0.0.1 (локальному PAC-серверу).
/// </summary>
public static class Loopback
{
    static readonly (string Name, string Family)[] Packages =
    [
        ("ChatGPT", "OpenAI.Codex_2p2nqsd0c76g0"),
        ("ChatGPT (Beta)", "OpenAI.CodexBeta_2p2nqsd0c76g0"),
    ];

    static readonly HashSet<string> Done = [];

    /// <summary>
    /// Читает через CheckNetIsolation список уже снятых исключений и добавляет
    /// исключение для тех семейств пакетов, которых в нём ещё нет.
    /// </summary>
    public static void Ensure()
    {
        string tool = Proc.Sys("CheckNetIsolation.exe");
        string existing = Proc.Run(tool, "LoopbackExempt -s", 20_000).StdOut;
        foreach (var (name, family) in Packages)
        {
            lock (Done)
                if (Done.Contains(family)) continue;
            if (existing.Contains(family, StringComparison.OrdinalIgnoreCase))
            {
                Log.Info($"Изоляция loopback для {name} ({family}) уже снята");
                lock (Done) Done.Add(family);
                continue;
            }
            var r = Proc.Run(tool, "LoopbackExempt -a -n=" + family, 20_000);
            if (r.Code == 0)
            {
                lock (Done) Done.Add(family);
                Log.Info("Изоляция loopback снята для " + family);
            }
            else Log.Warn("Не удалось снять изоляцию loopback для " + family + ": " + r.Text);
        }
    }
}
