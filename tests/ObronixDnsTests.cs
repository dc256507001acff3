using System.Text.Json.Nodes;

namespace Obronix.AI.Tests;

public class ObronixDnsTests : DataFolder
{
    private const string Pac = "function FindProxyForURL(url, host) {\n  return \"PROXY node:8889\";\n}";

    [Fact]
    public async Task SyncWithTheSwitchOnAndTheModeOffAppliesNothing()
    {
        Settings.Set("obronixDns", true);

        await ObronixDns.Sync("тест");
        await ObronixDns.Sync("тест", "off");

        Assert.False(ObronixDns.Applied);
        Assert.Null(Settings.Snapshot()["obronixDnsApplied"]);
        Assert.DoesNotContain(Log.Tail(20), l => l.Contains("NRPT"));
    }

    [Fact]
    public void SummaryNamesAndServersAreCheckedBeforeTheyAreTaken()
    {
        Assert.Equal(Nodes.All.Select(n => n.Ip), ObronixDns.Servers());

        ObronixDns.UpdateV2Names(new JsonArray("Daily-CloudCode-PA.googleapis.com", ".antigravity.google", "bad name", "x';Remove-Item", 5), "тест");
        ObronixDns.UpdateServers(new JsonArray("198.51.100.1", "198.51.100.300", "1.2.3", "::1", "198.51.100.1"), "тест");
        ObronixDns.UpdateExtraNames(JsonValue.Create("not a list"), "тест");

        Assert.Equal(new[] { "daily-cloudcode-pa.googleapis.com", ".antigravity.google" }, ObronixDns.V2Names());
        Assert.Equal(new[] { "198.51.100.1" }, ObronixDns.Servers());
        Assert.Equal(new[] { Nodes.Current.Ip, "198.51.100.1" }, ObronixDns.OpenAiServers());
        Assert.Equal(".chatgpt.com,.openai.com", ObronixDns.StateJson()["names"]!.GetValue<string>());
    }

    [Fact]
    public void ActiveV2NamesFollowTheAntigravityState()
    {
        ObronixDns.UpdateV2Names(Arr("antigravity.google"), "тест");
        Assert.Equal(new[] { "antigravity.google" }, ObronixDns.ActiveV2Names());

        Settings.Set("agState", "paid_only");
        Assert.False(Pass.AgAllowed);
        Assert.Empty(ObronixDns.ActiveV2Names());

        Settings.Set("agState", "ok");
        Assert.Single(ObronixDns.ActiveV2Names());
    }

    [Fact]
    public void DecorateSendsActiveNamesDirectOnlyWhileTheRulesStand()
    {
        ObronixDns.UpdateV2Names(Arr(".antigravity.google", "daily-cloudcode-pa.googleapis.com"), "тест");
        Assert.Equal(Pac, PacServer.Decorate(Pac));

        Settings.Set("obronixDnsApplied", true);
        var pac = PacServer.Decorate(Pac);
        Assert.StartsWith("function __obronixPac(url, host) {", pac);
        Assert.Contains("if (dnsDomainIs(h, \".antigravity.google\") || h == \"daily-cloudcode-pa.googleapis.com\") return \"DIRECT\";", pac);
        Assert.EndsWith("return __obronixPac(url, host);\n}\n", pac);
        Assert.Equal(Pac + Pac, PacServer.Decorate(Pac + Pac));

        Settings.Set("agState", "too_many");
        Assert.Equal(Pac, PacServer.Decorate(Pac));
    }
}
