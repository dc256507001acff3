/*
 * Removes leftover 1.x autostart entries: a scheduled task, a Run registry value, a Startup-folder
 * shortcut and a launcher folder. If any of the first three was found, autoStart2 is set to true
 * so the task-based autostart takes over; the launcher folder alone does not count. A single outer
 * try means one failure logs an error and skips all remaining steps.
 */
using System.Text.Json.Nodes;

namespace Obronix.AI.Services;

/// <summary>
/// Одноразовая уборка наследства OBRONIX AI 1.x: задание OBRONIX_AI_AutoStart, Run-строка OBRONIX_AI, ярлык в Startup,
/// папка launcher в LocalAppData. Если что-то было убрано, включается настройка НОВОГО автозапуска (autoStart2).
/// </summary>
public static class Migration {
    public static void CleanupOldAutostart() {
        try {
            string schtasks = Proc.Sys("schtasks.exe");
            bool migrated = false;
            if (Proc.Run(schtasks, "/Query /TN \"OBRONIX_AI_AutoStart\"", 15000).Code == 0) {
                // The delete's exit code is ignored; the item counts as migrated once the query
                // found it.
                Proc.Run(schtasks, "/Delete /TN \"OBRONIX_AI_AutoStart\" /F", 15000);
                Log.Info("снято задание автозапуска OBRONIX AI 1.x");
                migrated = true;
            }
            // The Run key is opened writable; if it is missing, the null-conditional skips this
            // step.
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
                if (run?.GetValue("OBRONIX_AI") != null) { run.DeleteValue("OBRONIX_AI", false); Log.Info("снята строка Run OBRONIX AI 1.x"); migrated = true; }
            }
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "OBRONIX AI.lnk");
            if (File.Exists(link)) { File.Delete(link); Log.Info("удалён ярлык автозагрузки OBRONIX AI 1.x"); migrated = true; }
            string launcher = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBRONIX", "AI", "launcher");
            // Failures here are swallowed separately, so a locked folder doesn't prevent the
            // settings update below.
            if (Directory.Exists(launcher)) { try { Directory.Delete(launcher, true); } catch { } }
            if (migrated) Settings.Set("autoStart2", true);
        } catch (Exception ex) { Log.Error("уборка автозапуска OBRONIX AI 1.x", ex); }
    }
}
