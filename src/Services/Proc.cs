using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Obronix.AI.Services;

/// <summary>Итог запуска программы: код выхода, её вывод и весь текст (вывод и ошибки) для журнала.</summary>
public sealed record ProcResult(int Code, string StdOut, string Text);

/// <summary>Запуск системных утилит (netsh, schtasks, CheckNetIsolation, PowerShell) без окна.</summary>
public static class Proc
{
    /// <summary>Путь к утилите в System32.</summary>
    public static string Sys(string exe) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe);

    /// <summary>Консольные утилиты пишут в OEM-кодировке (866 на русской Windows).</summary>
    private static Encoding Oem()
    {
        try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        catch { return Encoding.UTF8; }
    }

    public static ProcResult Run(string file, string args, int timeoutMs)
    {
        try
        {
            var enc = Oem();
            using var p = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = enc, StandardErrorEncoding = enc,
            })!;
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch { }
                return new ProcResult(-1, "", $"{Path.GetFileName(file)} не завершился за {timeoutMs / 1000} с");
            }
            var (so, se) = (output.Result, error.Result);
            return new ProcResult(p.ExitCode, so, (so + "\n" + se).Trim());
        }
        catch (Exception ex)
        {
            return new ProcResult(-1, "", $"{Path.GetFileName(file)}: {ex.Message}");
        }
    }
}
