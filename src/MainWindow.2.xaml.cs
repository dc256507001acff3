using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Obronix.AI.Services;

namespace Obronix.AI;

/// <summary>Окно управления. Закрытие крестиком прячет его в трей: режим не останавливается.</summary>
public sealed partial class MainWindow : Window
{
    private static readonly Regex EmailRe = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");

    private readonly nint _hwnd;
    private bool _allowClose;
    private bool _loading;
    private bool _busy;
    private List<CheckItem>? _checks;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    public MainWindow()
    {
        InitializeComponent();

        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        Title = AppInfo.Title;
        TitleText.Text = AppInfo.Title;

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarArea);
        SystemBackdrop = new MicaBackdrop();

        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        // Размер и положение считаем в пикселях окна под текущий масштаб экрана, а не константами из XAML.
        uint dpi = GetDpiForWindow(_hwnd);
        double scale = dpi / 96.0;
        var size = new SizeInt32((int)(500 * scale), (int)(860 * scale));
        RectInt32 work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Окно не выше рабочей области с отступом: иначе при масштабе 150-200% на низком мониторе оно уезжает за панель задач.
        size.Height = Math.Min(size.Height, work.Height - (int)(40 * scale));
        AppWindow.MoveAndResize(new RectInt32(
            work.X + (work.Width - size.Width) / 2,
            work.Y + (work.Height - size.Height) / 2,
            size.Width, size.Height));
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsMaximizable = false;
        }

        AppWindow.Closing += (s, a) =>
        {
            if (_allowClose)
            {
                return;
            }
            a.Cancel = true;
            s.Hide();
        };

        VersionText.Text = "Версия " + AppInfo.Version
            + (License.TrialPromo > 0 ? " (пробный период 30 дней)" : "")
            + " · Obronix.ru";

        EmailBox.Text = JsonFile.Str(Settings.Snapshot(), "receiptEmail") ?? "";
        _loading = true;
        DnsSwitch.IsOn = Settings.ObronixDns;
        DevSwitch.IsOn = Settings.DevToolsProxy;
        AutoSwitch.IsOn = Settings.AutoStart;
        _loading = false;

        Updater.Changed += () => App.Current.Dispatcher.TryEnqueue(ShowUpdate);
        Core.Changed += () => App.Current.Dispatcher.TryEnqueue(Refresh);
        Pass.Changed += () => App.Current.Dispatcher.TryEnqueue(Refresh);
        Refresh();
        _ = LoadNewsAsync();
    }

    /// <summary>Окно поверх всех при запуске уже работающей копии (второй ярлык и т.п.).</summary>
    public void ShowAndActivate()
    {
        if (AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Minimized)
        {
            p.Restore();
        }
        AppWindow.Show();
        Activate();
        SetForegroundWindow(_hwnd);
        Refresh();
    }

    /// <summary>Настоящее закрытие окна – для пункта «Выход» и обновления.</summary>
    public void CloseForQuit()
    {
        _allowClose = true;
        Close();
    }

    private static Brush Res(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    private static readonly SolidColorBrush Green = new(ColorHelper.FromArgb(255, 16, 159, 75));
    private static readonly SolidColorBrush Amber = new(ColorHelper.FromArgb(255, 224, 138, 0));
    private static readonly SolidColorBrush Red = new(ColorHelper.FromArgb(255, 196, 43, 28));

    /// <summary>Перерисовать всё по состоянию Core и лицензии.</summary>
    public void Refresh()
    {
        bool on = Core.Mode == "paid";
        ModeDot.Fill = on ? Green : Res("TextFillColorDisabledBrush");
        ModeStatus.Text = on ? "Включён" : "Выключен";
        ModeButton.Content = on ? "Выключить" : "Включить";
        ModeButton.IsEnabled = !_busy;

        LicenseText.Text = License.IsPaid()
            ? $"Подписка до {License.PaidUntil()!.Value.ToLocalTime():dd.MM.yyyy}"
            : License.TrialActive()
                ? $"Пробный период: осталось {License.TrialDaysLeft()} {Days(License.TrialDaysLeft())}"
                : License.EverPaid() ? "Подписка закончилась – продлите, чтобы включить режим."
                : License.TrialUsed() ? "Пробный период закончился – оформите подписку, чтобы включить режим."
                : $"Первое включение – пробный период {License.TrialDays} {Days(License.TrialDays)} бесплатно.";
        (Pass.Health health, string note) = on || License.HasAccess() ? Pass.Summary() : (Pass.Health.Unknown, "");
        PassText.Visibility = on && note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PassText.Text = note;
        PassText.Foreground = health switch
        {
            Pass.Health.Ok => Green,
            Pass.Health.Problem => Red,
            Pass.Health.Pending => Amber,
            _ => Res("TextFillColorSecondaryBrush"),
        };
        RestoreLink.Visibility = License.IsPaid() ? Visibility.Collapsed : Visibility.Visible;

        bool showPay = !License.HasAccess() || (License.IsPaid() && License.PaidDaysLeft() <= 5);
        PayCard.Visibility = showPay ? Visibility.Visible : Visibility.Collapsed;
        PayTitle.Text = License.IsPaid() ? "Продлить подписку" : "Подписка";

        // Сообщение фонового цикла о бесплатном режиме показываем в строке уведомлений, если она свободна.
        if (Core.LastMessage.Length > 0 && !Notice.IsOpen && Core.LastMessage.StartsWith("Бесплатный режим", StringComparison.Ordinal))
        {
            // Полное объяснение открывается в браузере.
            Say(Core.LastMessage, InfoBarSeverity.Informational);
            Notice.ActionButton = new Button { Content = "О Obronix Insider" };
            Notice.ActionButton.Click += (_, _) => App.OpenUrl("https://www.portal.example/page.php?id=11212");
        }
        ShowUpdate();
    }

    private void ShowUpdate()
    {
        UpdateInfo? update = Updater.Available;
        UpdateBar.IsOpen = update is not null;
        if (update is null)
        {
            return;
        }
        UpdateBar.Title = $"Доступна версия {update.Version}";
        UpdateBar.Message = (update.Notes.Length > 0 ? update.Notes + " " : "")
            + (Updater.ReadyFile is null ? "(" + Updater.State + ")" : "");
        UpdateButton.IsEnabled = Updater.ReadyFile is not null;
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        (bool started, string message) = await Updater.Install();
        UpdateBar.Message = message;
        if (started)
        {
            await Task.Delay(800);//программа установки должна успеть стать главным окном
            App.Current.Quit();
        }
        else
        {
            UpdateButton.IsEnabled = true;//можно нажать ещё раз
        }
    }

    private static string Days(int n) => ((n % 100) is >= 11 and <= 14) ? "дней" :
        (n % 10) switch { 1 => "день", >= 2 and <= 4 => "дня", _ => "дней" };

    private async void ModeButton_Click(object sender, RoutedEventArgs e) => await ToggleAsync();

    public void ToggleFromTray()
    {
        _ = ToggleAsync();
    }

    private async Task ToggleAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        ModeButton.IsEnabled = false;
        ModeBusy.IsActive = true;
        try
        {
            if (Core.Mode == "paid")
            {
                await Task.Run(() => Core.Disable("кнопка в окне"));
                Say("Режим выключен.", InfoBarSeverity.Informational);
            }
            else
            {
                (PaidResult result, string message) = await Task.Run(Core.RequestPaid);
                switch (result)
                {
                    case PaidResult.Enabled:
                        Say(message + (Settings.ObronixDns
                            ? " Если ChatGPT был открыт – закройте его полностью и откройте снова." : ""), InfoBarSeverity.Success);
                        break;
                    case PaidResult.NeedPayment:
                        Say(message + " Оформите подписку ниже.", InfoBarSeverity.Warning);
                        EmailBox.Focus(FocusState.Programmatic);
                        break;
                    default:
                        Say(message, InfoBarSeverity.Error, offerDiag: true);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("переключение режима", ex);
            Say("Не получилось: " + ex.Message, InfoBarSeverity.Error, offerDiag: true);
        }
        finally
        {
            _busy = false;
            ModeBusy.IsActive = false;
            Refresh();
        }
    }

    private async void PayButton_Click(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        if (!EmailRe.IsMatch(email))
        {
            Say("Укажите почту – на неё придёт чек.", InfoBarSeverity.Warning);
            EmailBox.Focus(FocusState.Programmatic);
            return;
        }
        Settings.Set("receiptEmail", email);
        PayButton.IsEnabled = false;
        PayBusy.IsActive = true;
        (bool ok, string message) = await Task.Run(() => Core.Pay(email));
        PayBusy.IsActive = false;
        PayButton.IsEnabled = true;
        Say(message, ok ? InfoBarSeverity.Informational : InfoBarSeverity.Error, offerDiag: !ok);
    }

    public bool RestoreOpen { get; private set; }

    private async void RestoreLink_Click(object sender, RoutedEventArgs e) => await ShowRestore();

    /// <summary>Номер платежа из письма об оплате восстанавливает доступ – например, после переустановки Windows.</summary>
    public async Task ShowRestore()
    {
        if (RestoreOpen)
        {
            return;//второе окно поверх того же, дважды это не сработает
        }
        var box = new TextBox { PlaceholderText = "Номер платежа (36 знаков)" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Если подписка оплачена, а после переустановки Windows или очистки компьютера "
                 + "OBRONIX AI её не видит, введите номер платежа.",
        });
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = Res("TextFillColorSecondaryBrush"),
            Text = "Номер платежа подскажет поддержка Obronix.ru: напишите на support@portal.example, "
                 + "на какую почту пришёл чек и когда примерно была оплата.",
        });
        var ask = new ContentDialog
        {
            Title = "Восстановить подписку",
            Content = panel,
            PrimaryButtonText = "Восстановить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        RestoreOpen = true;
        try
        {
            if (await ask.ShowAsync() != ContentDialogResult.Primary || _busy)
            {
                return;
            }
            // Текст читаем здесь: из фонового потока к TextBox обращаться нельзя.
            string text = box.Text;
            _busy = true;
            ModeButton.IsEnabled = false;
            ModeBusy.IsActive = true;
            try
            {
                Say("Ищу платёж…", InfoBarSeverity.Informational);
                (bool ok, string message) = await Task.Run(() => Core.RestoreByPayment(text));
                Say(ok && Core.Mode != "paid" ? message + " Нажмите «Включить»." : message,
                    ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
            }
            catch (Exception ex)
            {
                Log.Error("восстановление по номеру платежа", ex);
                Say("Не получилось: " + ex.Message, InfoBarSeverity.Error);
            }
            finally
            {
                _busy = false;
                ModeBusy.IsActive = false;
                Refresh();
            }
        }
        finally
        {
            RestoreOpen = false;
        }
    }

    /// <summary>Переключатель сохраняет настройку и сразу применяет её.</summary>
    private async void DnsSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        Settings.Set("obronixDns", DnsSwitch.IsOn);
        await Task.Run(() => ObronixDns.Sync("переключатель в окне", null));
        bool applied = JsonFile.Bool(Settings.Snapshot(), "obronixDnsApplied") == true;
        Say(!DnsSwitch.IsOn ? "Obronix.one DNS для программ без поддержки прокси выключен."
            : applied ? "Готово. Полностью закройте ChatGPT (включая значок у часов) и откройте заново."
            : "Настройка сохранена – включится вместе с режимом Obronix AI.", InfoBarSeverity.Informational);
    }

    private async void DevSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        Settings.Set("devToolsProxy", DevSwitch.IsOn);
        await Task.Run(() => DevTools.Sync("переключатель в окне", null));
        bool applied = JsonFile.Bool(Settings.Snapshot(), "devToolsProxyApplied") == true;
        Say(!DevSwitch.IsOn ? "Поддержка отключена, переменные окружения удалены."
            : applied ? "Готово. Перезапустите терминал и программы, которым нужен прокси."
            : "Настройка сохранена – переменные появятся при включении режима.", InfoBarSeverity.Informational);
    }

    private async void AutoSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        bool on = AutoSwitch.IsOn;
        await Task.Run(() => AutoStart.Apply(on));
        Say(on ? "OBRONIX AI будет запускаться при входе в Windows." : "Автозапуск выключен: после перезагрузки запустите OBRONIX AI сами.",
            InfoBarSeverity.Informational);
    }

    /// <summary>Открыть диагностику и сразу запустить её (повторный запуск по кнопке).</summary>
    public void StartDiagnostics()
    {
        DiagExpander.IsExpanded = true;
        if (!_busy && CheckButton.IsEnabled)
        {
            CheckButton_Click(this, new RoutedEventArgs());
        }
    }

    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        CheckBusy.IsActive = true;
        CheckList.Children.Clear();
        ReportResult.Visibility = Visibility.Collapsed;
        var progress = new Progress<string>(s => CheckProgress.Text = s);
        try
        {
            _checks = await Task.Run(() => Diagnostics.Run(progress));
            foreach (CheckItem c in _checks.Where(c => !c.ReportOnly))
            {
                CheckList.Children.Add(CheckLine(c));
            }
            CommentBox.Visibility = Visibility.Visible;
            ReportButtons.Visibility = Visibility.Visible;
            CheckProgress.Text = _checks.Any(c => c.Status == CheckStatus.Fail)
                ? "Есть проблемы – отправьте отчёт" : "Проблем не найдено";
        }
        catch (Exception ex)
        {
            Log.Error("проверка подключения", ex);
            CheckProgress.Text = "Проверка не завершилась: " + ex.Message;
        }
        finally
        {
            CheckBusy.IsActive = false;
            CheckButton.IsEnabled = true;
        }
    }

    private static UIElement CheckLine(CheckItem c)
    {
        (string glyph, Brush brush) = c.Status switch
        {
            CheckStatus.Ok => ("\uE73E", Green),
            CheckStatus.Warn => ("\uE7BA", Amber),
            CheckStatus.Fail => ("\uE711", Red),
            _ => ("\uE946", Res("TextFillColorSecondaryBrush")),
        };
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = brush, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        grid.Children.Add(icon);
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = c.Name + ": ", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = c.Detail });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_checks is null)
        {
            return;
        }
        SendButton.IsEnabled = false;
        var report = Diagnostics.BuildReport(_checks, CommentBox.Text.Trim());
        (bool ok, string message) = await Task.Run(() => Diagnostics.Send(report));
        SendButton.IsEnabled = true;
        ReportResult.Visibility = Visibility.Visible;
        ReportResult.Text = ok
            ? "Отчёт отправлен. Номер отчёта: " + message + " – укажите его в комментарии на obronix.ru или в письме на support@portal.example."
            : message;
        ReportResult.Foreground = ok ? Green : Red;
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_checks is null)
        {
            return;
        }
        var data = new DataPackage();
        data.SetText(Diagnostics.AsText(_checks) + (CommentBox.Text.Trim().Length > 0
            ? "Комментарий: " + CommentBox.Text.Trim() : ""));
        Clipboard.SetContent(data);
        ReportResult.Visibility = Visibility.Visible;
        ReportResult.Text = "Итог проверки скопирован – вставьте его в комментарий.";
        ReportResult.Foreground = Res("TextFillColorSecondaryBrush");
    }

    private void Say(string text, InfoBarSeverity severity, bool offerDiag = false)
    {
        Notice.Message = text;
        Notice.Severity = severity;
        Notice.ActionButton = offerDiag ? new Button { Content = "Проверить подключение" } : null;
        if (Notice.ActionButton is not null)
        {
            Notice.ActionButton.Click += (_, _) => StartDiagnostics();
        }
        Notice.IsOpen = true;
    }

    public bool PrivacyOpen { get; private set; }

    /// <summary>Политика показывается в диалоге внутри OBRONIX AI из встроенного ресурса.</summary>
    public async void ShowPrivacy()
    {
        string text;
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("privacy.md")!)
        using (var reader = new StreamReader(stream))
        {
            text = reader.ReadToEnd();
        }
        // HTML-комментарии из Markdown не показываем.
        text = Regex.Replace(text, @"<!--.*?-->", "", RegexOptions.Singleline);

        var panel = new StackPanel { Spacing = 6 };
        string? title = null;
        var para = new List<string>();
        void Flush()
        {
            if (para.Count == 0)
            {
                return;
            }
            string joined = string.Join(" ", para);
            joined = Regex.Replace(joined, @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)");
            panel.Children.Add(new TextBlock { Text = joined, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
            para.Clear();
        }
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith("# "))
            {
                title = line[2..];
            }
            else if (line.StartsWith("## "))
            {
                Flush();
                panel.Children.Add(new TextBlock { Text = line[3..], Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"], Margin = new Thickness(0, 8, 0, 0) });
            }
            else if (line.StartsWith("- "))
            {
                Flush();
                panel.Children.Add(new TextBlock { Text = "• " + line[2..], TextWrapping = TextWrapping.Wrap });
            }
            else if (line.Trim().Length == 0)
            {
                Flush();
            }
            else
            {
                para.Add(line.Trim());
            }
        }
        Flush();

        var dialog = new ContentDialog
        {
            Title = title ?? "Политика конфиденциальности OBRONIX AI",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot,
        };
        PrivacyOpen = true;
        try
        {
            await dialog.ShowAsync();
        }
        catch
        {
            // параллельный ContentDialog – политика уже открыта
        }
        PrivacyOpen = false;
    }

    private void PrivacyLink_Click(object sender, RoutedEventArgs e) => ShowPrivacy();

    private void LogsLink_Click(object sender, RoutedEventArgs e) => App.OpenLogs();

    private void SiteLink_Click(object sender, RoutedEventArgs e) => App.OpenUrl("https://www.portal.example/page.php?id=7315");

    private void InsiderLink_Click(object sender, RoutedEventArgs e) => App.OpenUrl("https://www.portal.example/page.php?id=11212");

    public void PressUpdate() => UpdateButton_Click(this, new RoutedEventArgs());

    /// <summary>Последняя новость ленты в окне ссылкой.</summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            var news = await NewsWatcher.FetchAsync();
            if (news.Count == 0)
            {
                return;
            }
            NewsItem item = news[0];
            var link = new Microsoft.UI.Xaml.Documents.Hyperlink();
            link.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = item.Title });
            link.Click += (_, _) => App.OpenUrl(item.Link);
            LatestNews.Inlines.Clear();
            LatestNews.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Новое: " });
            LatestNews.Inlines.Add(link);
            LatestNews.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Error("лента в окне", ex);
        }
    }

    /// <summary>Однострочный итог окна: режим, подписка, проверка, уведомление и видимость оплаты.</summary>
    public string SummaryText() =>
        $"{ModeStatus.Text} | {LicenseText.Text} | {PassText.Text} | {(Notice.IsOpen ? Notice.Message : "")} | оплата {(PayCard.Visibility == Visibility.Visible ? "видна" : "скрыта")}";

    /// <summary>Окно на экране (не спрятано в трей).</summary>
    public bool IsShown => AppWindow.IsVisible;
}
