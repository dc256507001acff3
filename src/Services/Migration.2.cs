namespace Obronix.AI.Services;

using Microsoft.Win32;

/// <summary>
/// Уборка хвостов версии 1.x при запуске обновлённой версии.
/// </summary>
public static class Migration
{
    /// <summary>Снимает старое задание и запись автозапуска 1.x.</summary>
    public static void CleanupOldAutostart()
    {
        try
        {
            string schtasks = Proc.Sys("schtasks.exe");
            bool removed = false;
            if (Proc.Run(schtasks, "/Query /TN \"OBRONIX_AI_AutoStart\"").Code == 0)
            {
                Proc.Run(schtasks, "/Delete /TN \"OBRONIX_AI_AutoStart\" /F");
                Log.Info("снято задание автозапуска OBRONIX AI 1.x");
                removed = true;
            }

            using (RegistryKey? run = Registry.CurrentUser.OpenSubKey(
                       @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
                if (run?.GetValue("OBRONIX_AI") is not null)
                {
                    run.DeleteValue("OBRONIX_AI", false);
                    Log.Info("снята строка Run OBRONIX AI 1.x");
                    removed = true;
                }
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                "OBRONIX AI.lnk");
            if (File.Exists(lnk))
            {
                File.Delete(lnk);
                Log.Info("удалён ярлык автозагрузки OBRONIX AI 1.x");
                removed = true;
            }
            string oldDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBRONIX", "AI", "launcher");
            if (Directory.Exists(oldDir))
                try { Directory.Delete(oldDir, true); } catch { }
            if (removed)
                Settings.Set("autoStart2", true); // старую автозагрузку 1.x включали осознанно
        }
        catch (Exception ex)
        {
            Log.Error("уборка автозапуска OBRONIX AI 1.x", ex);
        }
    }
}
