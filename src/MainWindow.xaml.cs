/*
 * Keeps one tray-app window in step with shared services: Refresh rebuilds every status control
 * from the core, license, pass, flow and updater state, and it runs at startup, when the window is
 * shown, after the mode, restore and flow actions, and whenever the updater, core or pass services
 * raise Changed. User actions such as toggling the mode, paying, restoring by payment number,
 * opening the browser flow, flipping setting switches and running checks push slow work onto
 * Task.Run. They block re-entry with flags and report through the single Notice bar via Say.
 * Closing only hides the window, and CloseForQuit is the one path that lets it really close.
 * _loading mutes change handlers while the code itself sets controls.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Obronix.AI.Services;

namespace Obronix.AI;

public sealed partial class MainWindow : Window
{
    private static readonly Regex EmailRe = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");
    /// <summary>
    /// Fixed status brushes used by the mode dot, the pass line, the check icons and the report
    /// result. They are static, so every use shares one instance.
    /// </summary>
    private static readonly SolidColorBrush Green = new(ColorHelper.FromArgb(255, 16, 159, 75));
    private static readonly SolidColorBrush Amber = new(ColorHelper.FromArgb(255, 224, 138, 0));
    private static readonly SolidColorBrush Red = new(ColorHelper.FromArgb(255, 196, 43, 28));

    /// <summary>
    /// Taken once in the constructor and reused for the DPI query and for pulling the window to the
    /// foreground.
    /// </summary>
    private readonly nint _hwnd;
    /// <summary>
    /// Set only by CloseForQuit. While it is false, the Closing handler cancels the close and hides
    /// the window instead.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while code sets the switches or the browser list itself, so their Toggled and
    /// SelectionChanged handlers return without saving or syncing anything.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Shared by ToggleAsync and ShowRestore: while it is true neither can start, the mode button
    /// stays disabled, and StartDiagnostics won't start a check.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Results of the last finished check. It is null until one completes, and send and copy do
    /// nothing while it is null.
    /// </summary>
    private List<CheckItem>? _checks;
    /// <summary>
    /// Guard against running OpenFlow twice. Through Refresh it also keeps the flow button and the
    /// browser box disabled while an open is running.
    /// </summary>
    private bool _flowBusy;
    /// <summary>
    /// Comma-joined browser ids from the last rebuild of the combo box. It starts empty, so the
    /// first call that finds any browser fills the list.
    /// </summary>
    private string _flowBrowsersKey = "";

    public MainWindow()
    {
        InitializeComponent();
        // The handle must exist before sizing, because GetDpiForWindow below needs it.
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        Title = AppInfo.Title;
        TitleText.Text = AppInfo.Title;

        // With content drawn into the title bar, SetTitleBar makes the 32-pixel TitleBarArea grid
        // the drag region.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarArea);
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));

        // Окно в логических пикселях, и на масштабе 200 % оно вылезло за экран.
        var dpi = GetDpiForWindow(_hwnd) / 96.0;
        // Worked example at 150 % scaling: dpi = 144 / 96 = 1.5, so the window is 750 × 1290
        // physical pixels.
        var size = new Windows.Graphics.SizeInt32((int)(500 * dpi), (int)(860 * dpi));
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Caps the height at the work area minus 40 scaled pixels. A work area 1040 high at 1.5
        // gives min(1290, 1040 − 60) = 980.
        size.Height = Math.Min(size.Height, area.Height - (int)(40 * dpi));
        // Centres the window in the work area with integer halving: X = area.X + (area.Width −
        // width) / 2, and Y is found the same way.
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height));
        // Only the overlapped presenter exposes IsMaximizable, hence the type test.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
            presenter.IsMaximizable = false;

        // Every close request is turned into a hide while _allowClose is false, so the app keeps
        // running and ShowAndActivate can bring the window back later.
        AppWindow.Closing += (s, a) =>
        {
            if (_allowClose) return;
            a.Cancel = true;
            s.Hide();
        };

        // The trial note is appended only when License.TrialPromo is positive.
        VersionText.Text = $"Версия {AppInfo.Version}{(License.TrialPromo > 0 ? " (пробный период 30 дней)" : "")} · portal.example";
        // Falls back to an empty box when no receiptEmail has been saved yet.
        EmailBox.Text = JsonFile.Str(Settings.Snapshot(), "receiptEmail") ?? "";
        // The switches are set under _loading so that their Toggled handlers don't write the same
        // values back or re-run the syncs at startup.
        _loading = true;
        DnsSwitch.IsOn = Settings.ObronixDns;
        DevSwitch.IsOn = Settings.DevToolsProxy;
        AutoSwitch.IsOn = Settings.AutoStart;
        _loading = false;

        // These events may fire off the UI thread. TryEnqueue moves ShowUpdate and Refresh onto
        // the app dispatcher, because controls may only be touched there.
        Updater.Changed += () => App.Current.Dispatcher.TryEnqueue(ShowUpdate);
        Core.Changed += () => App.Current.Dispatcher.TryEnqueue(Refresh);
        Pass.Changed += () => App.Current.Dispatcher.TryEnqueue(Refresh);
        // The first Refresh runs after the switches are set. The news load is fire-and-forget, and
        // its errors are caught and logged inside LoadNewsAsync.
        Refresh();
        _ = LoadNewsAsync();
    }

    /// <summary>
    /// Restores a minimized window before showing it, then activates it and calls
    /// SetForegroundWindow so it comes to the front when opened from the tray. It ends with Refresh
    /// so the status matches the current state.
    /// </summary>
    public void ShowAndActivate()
    {
        if (AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Minimized)
            p.Restore();
        AppWindow.Show();
        Activate();
        SetForegroundWindow(_hwnd);
        Refresh();
    }

    /// <summary>
    /// Must be used for a real exit: it sets _allowClose before Close so the Closing handler lets
    /// the close through.
    /// </summary>
    public void CloseForQuit()
    {
        _allowClose = true;
        Close();
    }

    // ---------------------------------------------------------------- состояние

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Everything is derived from two facts, whether Core.Mode is "paid" and whether
    /// License.HasAccess is true, plus the pass, flow, updater and core-message state. It is cheap
    /// to call repeatedly, and it is called from many places.
    /// </summary>
    public void Refresh()
    {
        var paid = Core.Mode == "paid";
        var access = License.HasAccess();

        ModeDot.Fill = paid ? Green : Res("TextFillColorDisabledBrush");
        ModeStatus.Text = paid ? "Включён" : "Выключен";
        ModeButton.Content = paid ? "Выключить" : "Включить";
        ModeButton.IsEnabled = !_busy;

        // A non-paying user whose last pass request was denied with "trial_used". This case
        // overrides the local trial countdown in LicenseText and hides PassText and PayNote.
        var trialUsed = !License.IsPaid() && Pass.Denied == "trial_used";
        // The first match wins, in this order: paid-until date, denied trial, running trial,
        // expired subscription, expired trial, and then the first-run offer. A machine that once
        // paid and is also past its trial therefore sees the expired-subscription text.
        LicenseText.Text = License.IsPaid()
            ? $"Подписка до {License.PaidUntil()!.Value.ToLocalTime():dd.MM.yyyy}"
            : trialUsed ? "Пробный период на этом компьютере уже использован – оформите подписку."
            : License.TrialActive() ? $"Пробный период: осталось {License.TrialDaysLeft()} {Days(License.TrialDaysLeft())}"
            : License.EverPaid() ? "Подписка закончилась – продлите, чтобы включить режим."
            : License.TrialUsed() ? "Пробный период закончился – оформите подписку, чтобы включить режим."
            : $"Первое включение – пробный период {License.TrialDays} {Days(License.TrialDays)} бесплатно.";

        // Pass.Summary is consulted only when the mode is on or access exists. Otherwise Unknown
        // with empty text picks the secondary brush and keeps the line hidden.
        var (health, passText) = paid || access ? Pass.Summary() : (Pass.Health.Unknown, "");
        PassText.Visibility = paid && passText.Length > 0 && !trialUsed ? Visibility.Visible : Visibility.Collapsed;
        PassText.Text = passText;
        PassText.Foreground = health switch
        {
            Pass.Health.Ok => Green, Pass.Health.Problem => Red,
            Pass.Health.Pending => Amber, _ => Res("TextFillColorSecondaryBrush")
        };
        RestoreLink.Visibility = License.IsPaid() ? Visibility.Collapsed : Visibility.Visible;

        // Shown to non-payers, and to payers with five or fewer days left. With 6 days left the
        // card is hidden, and with 5 days it is shown again with the renewal title.
        var showPay = !License.IsPaid() || !(License.PaidDaysLeft() > 5);
        PayCard.Visibility = showPay ? Visibility.Visible : Visibility.Collapsed;
        PayNote.Visibility = !License.IsPaid() && License.TrialActive() && !trialUsed ? Visibility.Visible : Visibility.Collapsed;
        PayTitle.Text = License.IsPaid() ? "Продлить подписку" : "Подписка";

        // The card appears whenever there is access, but the button works only while the mode is
        // on and no open is running, and the hint is shown otherwise.
        FlowCard.Visibility = access ? Visibility.Visible : Visibility.Collapsed;
        FlowButton.IsEnabled = paid && !_flowBusy;
        FlowHint.Visibility = paid ? Visibility.Collapsed : Visibility.Visible;
        // The geography line comes from the node that PickNodeQuiet returns. It is shown only
        // while the mode is on and GeoText returns text.
        var geo = FlowWindow.GeoText(FlowWindow.PickNodeQuiet());
        FlowGeo.Text = geo ?? "";
        FlowGeo.Visibility = paid && geo != null ? Visibility.Visible : Visibility.Collapsed;
        // Блок выбора браузера виден, только если найдено больше одного браузера.
        if (access) FillFlowBrowsers();
        // Disabled during OpenFlow so the browser choice cannot change halfway through an open.
        FlowBrowserBox.IsEnabled = !_flowBusy;

        // The core's last message is shown only if it starts with the free-mode prefix and no
        // notice is open, so it never overwrites a message on screen. After the user dismisses it,
        // a later Refresh shows it again for as long as LastMessage still holds it.
        if (Core.LastMessage.Length > 0 && !Notice.IsOpen && Core.LastMessage.StartsWith("Бесплатный режим", StringComparison.Ordinal))
        {
            Say(Core.LastMessage, InfoBarSeverity.Informational);
            var learn = new Button { Content = "О Obronix Insider" };
            learn.Click += (_, _) => App.OpenUrl("https://www.portal.example/page.php?id=11212");
            // Must come after Say, because Say without offerDiag clears ActionButton.
            Notice.ActionButton = learn;
        }
        ShowUpdate();
    }

    /// <summary>
    /// The bar is open only while Updater.Available is non-null. Until Updater.ReadyFile exists,
    /// the install button stays disabled and the message ends with Updater.State in parentheses.
    /// </summary>
    private void ShowUpdate()
    {
        var u = Updater.Available;
        UpdateBar.IsOpen = u != null;
        if (u == null) return;
        UpdateBar.Title = $"Доступна версия {u.Version}";
        UpdateBar.Message = (u.Notes.Length > 0 ? u.Notes + " " : "")
                            + (Updater.ReadyFile != null ? "" : $"({Updater.State})");
        UpdateButton.IsEnabled = Updater.ReadyFile != null;
    }

    /// <summary>
    /// On success the app quits after a short pause. On failure the button is re-enabled so the
    /// user can retry, and the message shows why it failed.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        var (ok, message) = await Updater.Install();
        UpdateBar.Message = message;
        if (ok)
        {
            await Task.Delay(800); // сообщение успевает появиться на экране
            App.Current.Quit();
        }
        else UpdateButton.IsEnabled = true;
    }

    /// <summary>
    /// Picks the Russian plural for n days, checking 11–14 via n % 100 first. For example, 1 and 21
    /// give "день", 3 and 22 give "дня", and 12, 25 and 111 give "дней".
    /// </summary>
    private static string Days(int n) => (n % 100) is >= 11 and <= 14 ? "дней" : (n % 10) switch
    { 1 => "день", >= 2 and <= 4 => "дня", _ => "дней" };

    private async void ModeButton_Click(object sender, RoutedEventArgs e) => await ToggleAsync();

    /// <summary>
    /// Tray callers don't await this. ToggleAsync catches its own exceptions and resets its state
    /// in finally.
    /// </summary>
    public void ToggleFromTray() => _ = ToggleAsync();

    private async Task ToggleAsync()
    {
        // One guard shared with ShowRestore: a second request while busy is simply dropped.
        if (_busy) return;
        _busy = true;
        ModeButton.IsEnabled = false;
        ModeBusy.IsActive = true;
        try
        {
            if (Core.Mode == "paid")
            {
                // The return below still runs the finally block, so _busy is cleared and Refresh
                // updates the button text.
                await Task.Run(() => Core.Disable("кнопка в окне"));
                Say("Режим выключен.", InfoBarSeverity.Informational);
                return;
            }
            // RequestPaid runs on the thread pool so the window stays responsive. The await
            // resumes on the UI thread, where the switch touches controls.
            var (result, text) = await Task.Run(Core.RequestPaid);
            switch (result)
            {
                case PaidResult.Enabled:
                    Say(text + (Settings.ObronixDns ? " Если ChatGPT был открыт – закройте его полностью и откройте снова." : ""),
                        InfoBarSeverity.Success);
                    break;
                case PaidResult.NeedPayment:
                    Say(text + " Оформите подписку ниже.", InfoBarSeverity.Warning);
                    // Focuses the receipt email box on the pay card, which Refresh keeps visible
                    // for non-payers.
                    EmailBox.Focus(FocusState.Programmatic);
                    break;
                default:
                    // Failures get the diagnostics button in the notice.
                    Say(text, InfoBarSeverity.Error, true);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("переключение режима", ex);
            Say("Не получилось: " + ex.Message, InfoBarSeverity.Error, true);
        }
        finally
        {
            _busy = false;
            ModeBusy.IsActive = false;
            Refresh();
        }
    }

    /// <summary>Пересобирает список браузеров, только если он изменился с прошлого
    /// обновления – иначе ComboBox сбрасывал бы выделение и раскрытый список.</summary>
    private void FillFlowBrowsers()
    {
        // A key built from the ids in order detects a changed browser set. The selection is
        // applied separately below, even when the list was not rebuilt.
        var browsers = FlowWindow.Browsers(false);
        var key = string.Join(",", browsers.Select(b => b.Id));
        var chosen = FlowWindow.Chosen(null)?.Id;
        if (key != _flowBrowsersKey)
        {
            _flowBrowsersKey = key;
            _loading = true;
            FlowBrowserBox.Items.Clear();
            foreach (var browser in browsers)
                FlowBrowserBox.Items.Add(new ComboBoxItem { Content = browser.Name, Tag = browser.Id });
            _loading = false;
        }
        FlowBrowserRow.Visibility = browsers.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Matches the chosen browser's id against each item's Tag. If the chosen browser is not in
        // the list, the selection is left as it is.
        var item = FlowBrowserBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == chosen);
        if (item != null && !ReferenceEquals(FlowBrowserBox.SelectedItem, item))
        {
            _loading = true;
            FlowBrowserBox.SelectedItem = item;
            _loading = false;
        }
    }

    /// <summary>
    /// Saves only a choice the user made that differs from the stored flowBrowser value.
    /// </summary>
    private void FlowBrowserBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return; // собственная установка выбора – пользователь ничего не менял
        if (FlowBrowserBox.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        if (id == JsonFile.Str(Settings.Snapshot(), "flowBrowser")) return;
        Settings.Set("flowBrowser", id);
        Log.Info("Окно Flow: выбран браузер " + id);
    }

    private async void FlowButton_Click(object sender, RoutedEventArgs e) => await OpenFlow("кнопка в окне");

    /// <summary>
    /// Public so that other callers can pass their own reason, which goes to FlowWindow.Open. It
    /// expands the card so progress is visible and refreshes the Google nodes before opening. A
    /// failed open gives a warning with the diagnostics button.
    /// </summary>
    public async Task OpenFlow(string reason)
    {
        if (_flowBusy) return;
        FlowCard.IsExpanded = true;
        _flowBusy = true;
        FlowButton.IsEnabled = false;
        FlowBusy.IsActive = true;
        try
        {
            await Nodes.RefreshGoogle();
            var (ok, text) = await FlowWindow.Open(reason);
            Say(text, ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning, !ok);
        }
        catch (Exception ex)
        {
            Log.Error("окно Flow", ex);
            Say("Не получилось открыть Google Flow: " + ex.Message, InfoBarSeverity.Error, true);
        }
        finally
        {
            _flowBusy = false;
            FlowBusy.IsActive = false;
            Refresh();
        }
    }

    private async void PayButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // Validates the trimmed text. The email is then saved before paying, so it is filled in
        // again on the next launch even if payment fails.
        if (!EmailRe.IsMatch(email))
        {
            Say("Укажите почту – на неё придёт чек.", InfoBarSeverity.Warning);
            EmailBox.Focus(FocusState.Programmatic);
            return;
        }
        Settings.Set("receiptEmail", email);
        PayButton.IsEnabled = false;
        PayBusy.IsActive = true;
        // No guard beyond the disabled button. The result shows as informational on success and as
        // an error with the diagnostics button otherwise.
        var (ok, text) = await Task.Run(() => Core.Pay(email));
        PayBusy.IsActive = false;
        PayButton.IsEnabled = true;
        Say(text, ok ? InfoBarSeverity.Informational : InfoBarSeverity.Error, !ok);
    }

    // -------------------------------------------------------- восстановление по номеру

    private async void RestoreLink_Click(object sender, RoutedEventArgs e) => await ShowRestore();

    /// <summary>
    /// True while the restore dialog is on screen, so ShowRestore returns at once instead of
    /// opening a second ContentDialog, which WinUI does not allow at the same time.
    /// </summary>
    public bool RestoreOpen { get; private set; }

    public async Task ShowRestore()
    {
        if (RestoreOpen) return;
        var box = new TextBox { PlaceholderText = "Номер платежа (36 знаков)" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Если подписка оплачена, а после переустановки Windows или очистки компьютера OBRONIX AI её не видит, введите номер платежа."
        });
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = Res("TextFillColorSecondaryBrush"),
            Text = "Номер платежа подскажет поддержка portal.example: напишите на support@portal.example, на какую почту пришёл чек и когда примерно была оплата."
        });
        var dialog = new ContentDialog
        {
            Title = "Восстановить подписку", Content = panel,
            PrimaryButtonText = "Восстановить", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot
        };
        RestoreOpen = true;
        // Returns on cancel, when a toggle is already running, or if ShowAsync throws. The finally
        // clears RestoreOpen in every case, before the restore itself starts.
        try { if (await dialog.ShowAsync() != ContentDialogResult.Primary || _busy) return; }
        catch { return; }
        finally { RestoreOpen = false; }

        // The box text is read after the dialog closes and passed to RestoreByPayment untrimmed
        // and unchecked.
        var text = box.Text;
        // Takes the same _busy guard as ToggleAsync, so the mode cannot flip while a restore is
        // running.
        _busy = true;
        ModeButton.IsEnabled = false;
        ModeBusy.IsActive = true;
        try
        {
            Say("Ищу платёж…", InfoBarSeverity.Informational);
            var (ok, message) = await Task.Run(() => Core.RestoreByPayment(text));
            // When the restore succeeds but the mode is still off, a hint to press the enable
            // button is appended.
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

    /// <summary>
    /// The setting is saved first, then ObronixDns.Sync runs, and the obronixDnsApplied flag it
    /// leaves picks the message: switched off, applied now, or saved until the mode is enabled.
    /// </summary>
    private async void DnsSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Settings.Set("obronixDns", DnsSwitch.IsOn);
        await Task.Run(() => ObronixDns.Sync("переключатель в окне"));
        var applied = JsonFile.Bool(Settings.Snapshot(), "obronixDnsApplied") == true;
        Say(!DnsSwitch.IsOn ? "Obronix.one DNS для программ без поддержки прокси выключен."
            : applied ? "Готово. Полностью закройте ChatGPT (включая значок у часов) и откройте заново."
            : "Настройка сохранена – включится вместе с режимом Obronix AI.", InfoBarSeverity.Informational);
    }

    /// <summary>
    /// Same pattern as the DNS switch, using DevTools.Sync and the devToolsProxyApplied flag.
    /// </summary>
    private async void DevSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Settings.Set("devToolsProxy", DevSwitch.IsOn);
        await Task.Run(() => DevTools.Sync("переключатель в окне"));
        var applied = JsonFile.Bool(Settings.Snapshot(), "devToolsProxyApplied") == true;
        Say(!DevSwitch.IsOn ? "Поддержка отключена, переменные окружения удалены."
            : applied ? "Готово. Перезапустите терминал и программы, которым нужен прокси."
            : "Настройка сохранена – переменные появятся при включении режима.", InfoBarSeverity.Informational);
    }

    private async void AutoSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var on = AutoSwitch.IsOn;
        // Unlike the other switches, the value goes straight to AutoStart.Apply and nothing is
        // stored through Settings here.
        await Task.Run(() => AutoStart.Apply(on));
        Say(on ? "OBRONIX AI будет запускаться при входе в Windows."
            : "Автозапуск выключен: после перезагрузки запустите OBRONIX AI сами.", InfoBarSeverity.Informational);
    }

    // ------------------------------------------------------ проверка подключения

    /// <summary>«Проверить подключение» и кнопка «Что мешает?»: раскрывает вкладку и
    /// запускает проверку, если она не идёт.</summary>
    public void StartDiagnostics()
    {
        DiagExpander.IsExpanded = true;
        // CheckButton is disabled while a check runs, so a repeated request only expands the
        // section. A running toggle or restore also blocks the start.
        if (!_busy && CheckButton.IsEnabled) CheckButton_Click(this, new());
    }

    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        CheckBusy.IsActive = true;
        CheckList.Children.Clear();
        ReportResult.Visibility = Visibility.Collapsed;
        // Progress created on the UI thread posts reports from the thread-pool run back to that
        // thread, so CheckProgress can be set directly.
        var progress = new Progress<string>(s => CheckProgress.Text = s);
        try
        {
            _checks = await Task.Run(() => Diagnostics.Run(progress));
            // Items marked ReportOnly stay in _checks for the report and the copy but are not
            // listed.
            foreach (var c in _checks.Where(c => !c.ReportOnly)) CheckList.Children.Add(CheckLine(c));
            CommentBox.Visibility = Visibility.Visible;
            ReportButtons.Visibility = Visibility.Visible;
            // Only Fail counts as a problem here. Items with Warn still read as "no problems
            // found".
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
        // Unknown statuses fall to the last glyph and the secondary brush.
        var (glyph, brush) = c.Status switch
        {
            CheckStatus.Ok => ("\uE73E", (Brush)Green),
            CheckStatus.Warn => ("\uE7BA", Amber),
            CheckStatus.Fail => ("\uE711", Red),
            _ => ("\uE946", Res("TextFillColorSecondaryBrush"))
        };
        // Icon column sized to its glyph, and the text column takes the rest so long details wrap.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14, Foreground = brush, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = c.Name + ": ", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = c.Detail });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_checks == null) return;
        SendButton.IsEnabled = false;
        // Built from the last results and the trimmed comment. On success, Send's text is shown as
        // the report number.
        var report = Diagnostics.BuildReport(_checks, CommentBox.Text.Trim());
        var (ok, text) = await Task.Run(() => Diagnostics.Send(report));
        SendButton.IsEnabled = true;
        ReportResult.Visibility = Visibility.Visible;
        ReportResult.Text = ok
            ? $"Отчёт отправлен. Номер отчёта: {text} – укажите его в комментарии на portal.example или в письме на support@portal.example."
            : text;
        ReportResult.Foreground = ok ? Green : Red;
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_checks == null) return;
        // The comment line is added only when the trimmed comment is not empty.
        var package = new DataPackage();
        package.SetText(Diagnostics.AsText(_checks)
                        + (CommentBox.Text.Trim().Length > 0 ? "Комментарий: " + CommentBox.Text.Trim() : ""));
        Clipboard.SetContent(package);
        ReportResult.Visibility = Visibility.Visible;
        ReportResult.Text = "Итог проверки скопирован – вставьте его в комментарий.";
        ReportResult.Foreground = Res("TextFillColorSecondaryBrush");
    }

    /// <summary>
    /// Every message replaces the previous one in the single Notice bar. ActionButton is reset each
    /// time, to the diagnostics button or to none, so no button from an earlier message remains.
    /// </summary>
    private void Say(string text, InfoBarSeverity severity, bool offerDiag = false)
    {
        Notice.Message = text;
        Notice.Severity = severity;
        if (offerDiag)
        {
            var b = new Button { Content = "Проверить подключение" };
            b.Click += (_, _) => StartDiagnostics();
            Notice.ActionButton = b;
        }
        else Notice.ActionButton = null;
        Notice.IsOpen = true;
    }

    // --------------------------------------------------- политика конфиденциальности

    public async void ShowPrivacy()
    {
        string text;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("privacy.md")!)
        using (var reader = new StreamReader(stream))
            text = reader.ReadToEnd();
        // Комментарии-напоминания об актуализации – не текст для человека.
        text = Regex.Replace(text, @"<!--.*?-->", "", RegexOptions.Singleline);
        var panel = new StackPanel { Spacing = 6 };
        string? title = null;
        var para = new List<string>();
        // Joins the buffered lines with spaces into one paragraph and turns markdown links into
        // text: "[text](target)" becomes "text (target)". An empty buffer adds nothing.
        void Flush()
        {
            if (para.Count == 0) return;
            var joined = string.Join(" ", para);
            joined = Regex.Replace(joined, @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)");
            panel.Children.Add(new TextBlock { Text = joined, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
            para.Clear();
        }
        // Minimal markdown: "# " sets the dialog title without adding to the panel, "## " makes
        // headings, "- " makes bullets, a blank line ends a paragraph, and other lines are joined.
        // Headings and bullets flush the pending paragraph first to keep the order.
        foreach (var raw in text.Split('\n'))
        {
            // Splitting on '\n' leaves '\r' on files with CRLF line ends, so it is trimmed here.
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("# ")) title = line[2..];
            else if (line.StartsWith("## "))
            {
                Flush();
                panel.Children.Add(new TextBlock { Text = line[3..], Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"], Margin = new Thickness(0, 8, 0, 0) });
            }
            else if (line.StartsWith("- "))
            {
                Flush();
                panel.Children.Add(new TextBlock { Text = "• " + line[2..], TextWrapping = TextWrapping.Wrap });
            }
            else if (line.Trim().Length == 0) Flush();
            else para.Add(line.Trim());
        }
        // Emits a last paragraph that has no blank line after it.
        Flush();
        var dialog = new ContentDialog
        {
            Title = title ?? "Политика конфиденциальности OBRONIX AI",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };
        // Same open-dialog flag as RestoreOpen. Errors from ShowAsync are swallowed so the flag is
        // always cleared.
        PrivacyOpen = true;
        try { await dialog.ShowAsync(); } catch { }
        PrivacyOpen = false;
    }

    public bool PrivacyOpen { get; private set; }

    private void PrivacyLink_Click(object sender, RoutedEventArgs e) => ShowPrivacy();

    private void LogsLink_Click(object sender, RoutedEventArgs e) => App.OpenLogs();

    private void SiteLink_Click(object sender, RoutedEventArgs e) =>
        App.OpenUrl("https://www.portal.example/page.php?id=7315");

    private void InsiderLink_Click(object sender, RoutedEventArgs e) =>
        App.OpenUrl("https://www.portal.example/page.php?id=11212");

    /// <summary>
    /// Runs the same path as clicking Install.
    /// </summary>
    public void PressUpdate() => UpdateButton_Click(this, new());

    /// <summary>Первые пункты ленты новостей на вкладке «Справка». Сетевая ошибка не меняет
    /// ни режим, ни подключение – полоска просто не показывается.</summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            var items = await NewsWatcher.FetchAsync();
            // An empty feed leaves the panel hidden. Otherwise up to three items are shown, each
            // cut to one line with an ellipsis and carrying its full title as a tooltip.
            if (items.Count == 0) return;
            NewsList.Children.Clear();
            foreach (var item in items.Take(3))
            {
                var link = new Microsoft.UI.Xaml.Documents.Hyperlink();
                link.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = item.Title });
                // Each foreach iteration has its own item variable, so each link opens its own
                // entry.
                link.Click += (_, _) => App.OpenUrl(item.Link);
                var line = new TextBlock { MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
                line.Inlines.Add(link);
                ToolTipService.SetToolTip(line, item.Title);
                NewsList.Children.Add(line);
            }
            NewsPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Error("лента в окне", ex);
        }
    }

    // --------------------------------------------------------------- для проверок

    public string SummaryText() =>
        $"{ModeStatus.Text} | {LicenseText.Text} | {PassText.Text} | {(Notice.IsOpen ? Notice.Message : "")} | оплата {(PayCard.Visibility == Visibility.Visible ? "видна" : "скрыта")}";

    /// <summary>
    /// Reports the app window's visibility, which becomes false when the Closing handler hides the
    /// window.
    /// </summary>
    public bool IsShown => AppWindow.IsVisible;

    /// <summary>
    /// Returns the window's DPI, which is 96 at 100 % scaling. The constructor uses it for physical
    /// sizing.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
}
