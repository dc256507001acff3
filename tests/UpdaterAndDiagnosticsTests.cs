using System.Text;
using System.Text.Json.Nodes;

namespace Obronix.AI.Tests;

public class UpdaterAndDiagnosticsTests : DataFolder
{
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void ParseRefusesAnythingWithoutAValidSignature()
    {
        var payload = B64("{\"v\":1,\"version\":\"99.0\",\"url\":\"https://dl.obronix.org/download/OBRONIX_AI_Setup_99.0.exe\",\"sha256\":\"" + new string('a', 64) + "\",\"size\":10}");
        Assert.Null(Updater.Parse(new JsonObject { ["payload"] = payload, ["sig"] = B64("not a signature") }.ToJsonString()));
        Assert.Null(Updater.Parse(new JsonObject { ["payload"] = payload }.ToJsonString()));
        Assert.Null(Updater.Parse("[1,2]"));
        Assert.Null(Updater.Available);
    }

    [Fact]
    public void AsTextListsVisibleRowsWithTheirMarks()
    {
        var text = Diagnostics.AsText(new List<CheckItem>
        {
            new("Подписка", CheckStatus.Ok, "всё в порядке"),
            new("Режим", CheckStatus.Warn, "выключен"),
            new("ChatGPT", CheckStatus.Fail, "нет связи"),
            new("DNS", CheckStatus.Info, "пункт выключен"),
            new("Прокси Windows", CheckStatus.Info, "", "сырые данные", ReportOnly: true),
        });
        var lines = text.TrimEnd().Split(Environment.NewLine);
        Assert.StartsWith($"OBRONIX AI {AppInfo.Version}, ", lines[0]);
        Assert.Equal("Режим: выключен, пробный период ещё не начат", lines[1]);
        Assert.Equal(new[] { "✓ Подписка: всё в порядке", "! Режим: выключен", "✗ ChatGPT: нет связи", "· DNS: пункт выключен" }, lines[2..]);
    }

    [Theory]
    [InlineData("Connection refused [сокет 10013 AccessDenied]", "соединение запрещено на этом компьютере – проверьте брандмауэр и антивирус")]
    [InlineData("нет ответа за 15 с", "сервер не ответил вовремя")]
    [InlineData("ConnectionError: Connection refused", "соединение отклонено")]
    [InlineData("The SSL connection could not be established", "ошибка защищённого соединения")]
    [InlineData("ProxyTunnelError: 407", "сервер не пустил")]
    [InlineData("Name or service not known", "нет связи")]
    [InlineData(null, "нет ответа")]
    public void FriendlyNamesTheCause(string? error, string expected) => Assert.Equal(expected, Diagnostics.Friendly(error));

    [Fact]
    public void ReportMasksMailAndSecretsInTheLog()
    {
        Log.Info("чек на user@mail.example, квитанция aaaaaaaaaaaa.bbbbbbbbbbbb.cccccccccccc");
        Log.Info("прокси http://obronix:secret-pass@192.0.2.7:8890, Authorization: Basic b2Jyb25peDpzZWNyZXQ=");

        var report = Diagnostics.BuildReport(new List<CheckItem> { new("Режим", CheckStatus.Warn, "выключен") }, "комментарий");
        var log = string.Join("\n", report["log"]!.AsArray().Select(n => n!.GetValue<string>()));
        Assert.Contains("чек на <почта>, квитанция <квитанция>", log);
        Assert.Contains("http://obronix:***@192.0.2.7:8890", log);
        Assert.Contains("Basic ***", log);
        Assert.DoesNotContain("secret", log);
        Assert.Equal("warn", report["checks"]![0]!["status"]!.GetValue<string>());
        Assert.Equal("off", report["mode"]!.GetValue<string>());
    }
}
