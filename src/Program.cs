/*
 * Runs an uninstall mode that clears the program's settings and autostart entry, otherwise allows
 * one instance at a time through a named mutex. A later launch without --background signals the
 * running instance via a named event, then exits. The first instance logs startup and runs App on
 * a WinUI dispatcher until the application closes.
 */
using System.Text;
using System.Threading;
using Obronix.AI.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Obronix.AI;

public static class Program
{
    internal const string MutexName = "Local\\Obronix.AI.Single";
    internal const string ShowEventName = "Local\\Obronix.AI.Show";

    private static Mutex _mutex;

    [STAThread]
    private static int Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        if (HasArg(args, "--uninstall"))
        {
            Log.Info("удаление программы: снимаем свои настройки");
            Core.ExitCleanup("удаление программы");
            AutoStart.Remove();
            return 0;
        }

        // createdNew is false when another process in this session already holds the name.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            if (!HasArg(args, "--background"))
            {
                // Any failure, such as the event not existing yet, is ignored and this launch just
                // exits.
                try
                {
                    using (var showEvent = EventWaitHandle.OpenExisting(ShowEventName))
                    {
                        showEvent.Set();
                    }
                }
                catch
                {
                }
            }
            return 0;
        }

        Log.Info($"===== Запуск OBRONIX AI {AppInfo.Version}, pid {Environment.ProcessId}, аргументы [{string.Join(' ', args)}] =====");

        WinRT.ComWrappersSupport.InitializeComWrappers();
        // Application.Start blocks until the application exits.
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(args);
        });

        // Keeps the mutex reachable until here so collection cannot release the name early.
        GC.KeepAlive(_mutex);
        return 0;
    }

    internal static bool HasArg(string[] args, string name)
    {
        // Needs an exact, case-insensitive match: "--Background" counts, "--background=1" does
        // not.
        return Array.Exists(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
    }
}
