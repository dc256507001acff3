using System.Diagnostics;
using System.Threading;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using Obronix.AI.Services;

namespace Obronix.AI;

/// <summary>
/// Приложение в трее: окно (скрытое при --background), значок с меню TrayCommand, сигнал показа от
/// второго запуска и фоновые службы – квитанции, обновления, лента, незавершённый платёж.
/// </summary>
public partial class App : Application
{
    private readonly string[] _args;
    private MainWindow _window;
    private TrayIconWithContextMenu _tray;
    private NewsWatcher _news;

    public static new App Current => (App)Application.Current;
    public DispatcherQueue Dispatcher { get; } = DispatcherQueue.GetForCurrentThread();

    public App(string[] args)
    {
        _args = args;
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        Toast.Init();
        // До окна: уборка 1.x включает автозапуск, акция меняет срок пробного периода – окно покажет уже итог.
        Migration.CleanupOldAutostart();
        License.ApplyTrialPromo();
        _window = new MainWindow();
        if (!Program.HasArg(_args, "--background")) _window.ShowAndActivate();
        CreateTray();

        // Второй запуск без --background зажигает этот сигнал – показываем окно.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => Dispatcher.TryEnqueue(_window.ShowAndActivate), null, Timeout.Infinite, false);

        Pass.StartLoop();
        SystemEvents.PowerModeChanged += (_, a) => { if (a.Mode == PowerModes.Resume) Pass.OnResume(); };
        _news = new NewsWatcher();
        _news.NewItem += item => Toast.Show(AppInfo.Title, item.Title, item.Link);
        _news.Start();
        _ = Task.Run(StartServices);
    }

    /// <summary>Медленное при запуске (schtasks, сеть) – не в потоке окна.</summary>
    private async Task StartServices()
    {
        try
        {
            if (Settings.AutoStart) AutoStart.Apply(true);
            if (JsonFile.Str(Settings.Snapshot(), "mode") == "paid")
            {
                var (result, text) = await Core.RequestPaid();
                Log.Info($"Восстановление режима при запуске: {result} {text}");
            }
            Updater.CleanupOld();
            Updater.Start();
            await YooKassa.ResumePending(() =>
            {
                Toast.Show(AppInfo.Title, "Оплата получена – подписка продлена.");
                Dispatcher.TryEnqueue(_window.Refresh);
            });
        }
        catch (Exception ex) { Log.Error("запуск служб", ex); }
    }

    private void CreateTray()
    {
        PopupMenuItem Item(string text, TrayCommand command) => new(text, (_, _) => Run(command));
        _tray = new TrayIconWithContextMenu("Obronix.AI.Tray")
        {
            Icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico")).Handle,
            ToolTip = AppInfo.Title,
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    Item("Открыть OBRONIX AI", TrayCommand.Open),
                    Item("Включить или выключить режим", TrayCommand.Toggle),
                    Item("Проверить подключение", TrayCommand.Diagnose),
                    Item("Логи", TrayCommand.Logs),
                    Item("Политика конфиденциальности", TrayCommand.Privacy),
                    new PopupMenuSeparator(),
                    Item("Выход", TrayCommand.Exit),
                },
            },
        };
        _tray.MessageWindow.MouseEventReceived += (_, a) =>
        {
            if (a.MouseEvent == MouseEvent.IconLeftMouseUp) Run(TrayCommand.Open);
        };
        _tray.Create();
    }

    /// <summary>Команды меню приходят из потока значка – выполняем их в потоке окна.</summary>
    private void Run(TrayCommand command) => Dispatcher.TryEnqueue(() =>
    {
        switch (command)
        {
            case TrayCommand.Open: _window.ShowAndActivate(); break;
            case TrayCommand.Toggle: _window.ToggleFromTray(); break;
            case TrayCommand.Diagnose: _window.ShowAndActivate(); _window.StartDiagnostics(); break;
            case TrayCommand.Logs: OpenLogs(); break;
            case TrayCommand.Privacy:
                _window.ShowAndActivate();
                if (!_window.PrivacyOpen && !_window.RestoreOpen) _window.ShowPrivacy();
                break;
            case TrayCommand.Exit: Quit(); break;
        }
    });

    /// <summary>Выход: снимаем свои настройки Windows, убираем значок и закрываем окно.</summary>
    public void Quit()
    {
        Log.Info("выход из программы");
        Core.ExitCleanup("выход из программы");
        _news?.Dispose();
        _tray?.Dispose();
        _window.CloseForQuit();
        Exit();
    }

    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("не открылось: " + url, ex); }
    }

    /// <summary>Папка данных с журналом log.txt.</summary>
    public static void OpenLogs() => OpenUrl(AppInfo.Dir);
}
