namespace Obronix.AI.Services;

using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

/// <summary>
/// Запуск лаунчера при входе в Windows - задание планировщика с наивысшими
/// доступными правами (RunLevel HighestAvailable). Старые задания и записи
/// автозапуска 1.x убирает Migration.
/// </summary>
public static class AutoStart
{
    public const string TaskName = "OBRONIX AI";

    static string Schtasks => Proc.Sys("schtasks.exe");

    public static bool Exists() => Proc.Run(Schtasks, $"/Query /TN \"{TaskName}\"").Code == 0;

    /// <summary>Задание указывает на нынешний путь до exe.</summary>
    public static bool IsCurrent()
    {
        var r = Proc.Run(Schtasks, $"/Query /TN \"{TaskName}\" /XML");
        return r.Code == 0 && r.StdOut.Contains(SecurityElement.Escape(AppInfo.ExePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Задание запуска при входе. LogonType InteractiveToken - без пароля.
    /// ExecutionTimeLimit=PT0S - лаунчер долгоживущий, лимит планировщика
    /// (72 ч по умолчанию) не должен его останавливать.
    /// </summary>
    public static bool Install()
    {
        string user = WindowsIdentity.GetCurrent().Name;
        string xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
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
                <Principal id="Author">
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
              <Actions Context="Author">
                <Exec>
                  <Command>{SecurityElement.Escape(AppInfo.ExePath)}</Command>
                  <Arguments>--background</Arguments>
                </Exec>
              </Actions>
            </Task>
            """;
        string file = Path.Combine(Path.GetTempPath(), $"obronix-ai-task-{Environment.ProcessId}.xml");
        try
        {
            // XML задания с кириллицей - Windows ждёт UTF-16 с меткой порядка байт.
            File.WriteAllText(file, xml, Encoding.Unicode);
            var r = Proc.Run(Schtasks, $"/Create /TN \"{TaskName}\" /XML \"{file}\" /F", 20_000);
            Log.Info($"автозапуск: задание создано, код {r.Code}{(r.Code != 0 ? " " + r.Text : "")}");
            return r.Code == 0;
        }
        finally
        {
            try { File.Delete(file); } catch { }
        }
    }

    public static void Remove()
    {
        if (!Exists()) return;
        var r = Proc.Run(Schtasks, $"/Delete /TN \"{TaskName}\" /F", 20_000);
        Log.Info($"автозапуск: задание снято, код {r.Code}");
    }

    /// <summary>Применяет состояние переключателя к настройке и к заданию.</summary>
    public static void Apply(bool on)
    {
        Settings.Set("autoStart2", (JsonNode)on);
        if (on) { if (!IsCurrent()) Install(); }
        else Remove();
    }
}
