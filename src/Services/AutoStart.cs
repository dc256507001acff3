/*
 * Manages a Task Scheduler logon task that starts the current executable with --background,
 * driving schtasks.exe through Proc.Run. Apply stores the choice under autoStart2. It then either
 * installs the task when it is missing or aimed at another path, or removes it. Install writes the
 * task definition to a temporary XML file and imports it with /Create /F, which replaces any task
 * of the same name.
 */
using System.Security;
using System.Security.Principal;

namespace Obronix.AI.Services;

/// <summary>
/// Автозапуск: задание планировщика на путь текущей копии, запуск после входа с паузой 5 с –
/// сначала поднимется Windows, и только потом появится фоновый экземпляр OBRONIX AI.
/// </summary>
public static class AutoStart {
    public const string TaskName = "OBRONIX AI";

    private static string Schtasks => Proc.Sys("schtasks.exe");

    /// <summary>
    /// Exit code 0 from /Query means a task with this name exists; any other code counts as absent.
    /// </summary>
    public static bool Exists() => Proc.Run(Schtasks, "/Query /TN \"" + TaskName + "\"", 15000).Code == 0;

    /// <summary>Задание есть и указывает на ПУТЬ ЭТОЙ копии – иначе после переноса exe запуск сломается.</summary>
    public static bool IsCurrent() {
        var q = Proc.Run(Schtasks, "/Query /TN \"" + TaskName + "\" /XML", 15000);
        // The path is escaped the same way Install writes it into the XML, so it is matched in its
        // escaped form. A failed query also yields false, so Apply reinstalls in that case.
        return q.Code == 0 && q.StdOut.Contains(SecurityElement.Escape(AppInfo.ExePath), StringComparison.OrdinalIgnoreCase);
    }

    public static bool Install() {
        // The current account name goes into both the logon trigger and the principal, so the task
        // fires only at this user's logon and runs with their interactive token.
        string user = WindowsIdentity.GetCurrent().Name;
        // PT5S delays the start by five seconds after logon. IgnoreNew skips a second start while
        // one is running. PT0S removes the run-time limit. HighestAvailable runs elevated when the
        // account is an administrator.
        string xml = $@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Author>Obronix.ru</Author>
    <Description>OBRONIX AI: доступ к ИИ-сервисам после входа в Windows</Description>
  </RegistrationInfo>
  <Triggers>
    <LogonTrigger>
      <Enabled>true</Enabled>
      <UserId>{SecurityElement.Escape(user)}</UserId>
      <Delay>PT5S</Delay>
    </LogonTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author"">
      <UserId>{SecurityElement.Escape(user)}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>false</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <WakeToRun>false</WakeToRun>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>{SecurityElement.Escape(AppInfo.ExePath)}</Command>
      <Arguments>--background</Arguments>
    </Exec>
  </Actions>
</Task>";
        // The process id in the name keeps two running instances from sharing one temporary file.
        string tmp = Path.Combine(Path.GetTempPath(), $"obronix-ai-task-{Environment.ProcessId}.xml");
        try {
            // Encoding.Unicode writes UTF-16, matching the encoding declared in the XML header.
            File.WriteAllText(tmp, xml, System.Text.Encoding.Unicode);
            var r = Proc.Run(Schtasks, $"/Create /TN \"{TaskName}\" /XML \"{tmp}\" /F", 20000);
            Log.Info($"автозапуск: задание создано, код {r.Code}{(r.Code != 0 ? " " + r.Text : "")}");
            return r.Code == 0;
        } finally {
            // Errors deleting the temporary file are swallowed, so they never replace the Create
            // result.
            try { File.Delete(tmp); } catch { }
        }
    }

    public static void Remove() {
        // Deletion is attempted only when the query finds the task.
        if (!Exists()) return;
        var r = Proc.Run(Schtasks, "/Delete /TN \"" + TaskName + "\" /F", 20000);
        Log.Info($"автозапуск: задание снято, код {r.Code}");
    }

    public static void Apply(bool on) {
        Settings.Set("autoStart2", on);
        // The setting is saved before the task changes, so it is stored even when Install or
        // Remove fails.
        if (on) { if (!IsCurrent()) Install(); } else Remove();
    }
}
