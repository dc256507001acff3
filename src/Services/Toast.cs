/*
 * Shows Windows toast notifications under the fixed AUMID Obronix.AI. Init assigns that id to the
 * process and registers a display name and icon for it under HKCU, so it is meant to run before
 * Show. Show builds toast XML, optionally with a protocol action that opens a URL, and reports
 * success as a bool. Both methods log errors and swallow them.
 */
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Obronix.AI.Services;

/// <summary>
/// Уведомления Windows 11 (WinRT). Регистрация AUMID «Obronix.AI» с именем и значком.
/// </summary>
public static class Toast {
    public const string Aumid = "Obronix.AI";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    public static void Init() {
        try {
            // The returned HRESULT is ignored, and the registry registration below runs
            // regardless.
            SetCurrentProcessExplicitAppUserModelID(Aumid);
            // DisplayName and IconUri under this AppUserModelId key supply the name and icon for
            // the process's toasts; Init rewrites the key on every call.
            using var k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{Aumid}");
            k.SetValue("DisplayName", "OBRONIX AI");
            k.SetValue("IconUri", Path.Combine(AppContext.BaseDirectory, "Assets", "app.png"));
        } catch (Exception ex) { Log.Error("регистрация уведомлений", ex); }
    }

    public static bool Show(string title, string text, string? url = null) {
        try {
            // Every interpolated value is XML-escaped, so an & or < in a title doesn't break
            // LoadXml. With a url, both the toast body and its button use protocol activation, so
            // either opens the URL.
            string xml = url == null
                ? $"<toast><visual><binding template=\"ToastGeneric\"><text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(text)}</text></binding></visual></toast>"
                : $"<toast activationType=\"protocol\" launch=\"{SecurityElement.Escape(url)}\"><visual><binding template=\"ToastGeneric\"><text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(text)}</text></binding></visual><actions><action content=\"Открыть статью\" activationType=\"protocol\" arguments=\"{SecurityElement.Escape(url)}\" /></actions></toast>";
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // The notifier is created for the same AUMID that Init assigned and registered.
            ToastNotificationManager.CreateToastNotifier(Aumid).Show(new ToastNotification(doc));
            Log.Info("уведомление показано: " + text);
            return true;
        } catch (Exception ex) { Log.Error("уведомление Windows не показано", ex); return false; }
    }
}
