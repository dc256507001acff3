namespace Obronix.AI.Services;

using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

/// <summary>
/// Уведомления Windows. Лаунчер - не Microsoft Store-пакет, поэтому
/// адресатом уведомлений служит явный AppUserModelID, заданный в Init.
/// </summary>
public static class Toast
{
    public const string Aumid = "Obronix.AI";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    public static void Init()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID(Aumid);
            // Имя и значок для AUMID - как у зарегистрированных приложений.
            using RegistryKey k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\Obronix.AI")!;
            k.SetValue("DisplayName", "OBRONIX AI");
            k.SetValue("IconUri", Path.Combine(AppContext.BaseDirectory, "Assets", "app.png"));
        }
        catch (Exception ex) { Log.Error("регистрация уведомлений", ex); }
    }

    /// <summary>Показывает всплывающее уведомление; с url - с кнопкой открытия ссылки.</summary>
    public static bool Show(string title, string text, string? url = null)
    {
        try
        {
            // activationType="protocol": клик по уведомлению открывает url.
            string xml = url is not null
                ? "<toast activationType=\"protocol\" launch=\"" + SecurityElement.Escape(url) + "\">"
                  + "<visual><binding template=\"ToastGeneric\"><text>" + SecurityElement.Escape(title)
                  + $"</text><text>" + SecurityElement.Escape(text) + "</text></binding></visual>"
                  + "<actions><action content=\"Открыть статью\" activationType=\"protocol\" arguments=\"" + SecurityElement.Escape(url) + "\" /></actions></toast>"
                : $"<toast><visual><binding template=\"ToastGeneric\"><text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(text)}</text></binding></visual></toast>";
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            ToastNotificationManager.CreateToastNotifier(Aumid)
                .Show(new ToastNotification(doc));
            Log.Info($"уведомление показано: {text}");
            return true;
        }
        catch (Exception ex) { Log.Error("уведомление Windows не показано", ex); return false; }
    }
}
