namespace Obronix.AI.Tests;

public class FlowWindowTests : DataFolder
{
    private static readonly AppNode Node = new("t1", "https://pac.example/p.pac", "node.example:8890", "https://node.example/pass", "192.0.2.7");

    /// <summary>Кладёт exe браузера в корень так, как его ищет FlowWindow (каталоги с обратной косой чертой).</summary>
    private string Install(string variable, string dir, string exe)
    {
        var root = Path.Combine(Root, variable);
        Environment.SetEnvironmentVariable(variable, root);
        Directory.CreateDirectory(Path.Combine(root, dir));
        File.WriteAllText(Path.Combine(root, dir, exe), "");
        return Path.Combine(root, dir, exe);
    }

    [Fact]
    public void BrowsersAreFoundUnderProgramFilesAndLocalAppDataAndChosenWithFallback()
    {
        var chrome = Install("ProgramFiles", @"Google\Chrome\Application", "chrome.exe");
        Install("LOCALAPPDATA", @"Programs\Opera", "opera.exe");
        Install("ProgramFiles", "Mozilla Firefox", "firefox.exe");

        var found = FlowWindow.Browsers(fresh: true);
        Assert.Equal(new[] { "chrome", "opera", "firefox" }, found.Select(b => b.Id));
        Assert.Equal(chrome, found[0].Exe);
        Assert.True(found[2].Firefox);
        Assert.EndsWith("Flow-opera", found[1].ProfileDir);

        Assert.Equal("opera", FlowWindow.Chosen("opera")!.Id);
        Settings.Set("flowBrowser", "brave");
        Assert.Equal("chrome", FlowWindow.Chosen()!.Id);
        Assert.Null(FlowWindow.FindEdge());
    }

    [Fact]
    public void ArgsSendChromiumThroughTheNodeAndGiveFirefoxItsProfile()
    {
        var chrome = new FlowBrowser("chrome", "Google Chrome", "chrome.exe", false, @"C:\p\Flow-chrome");
        var args = FlowWindow.Args(chrome, Node, FlowWindow.StartUrl);
        Assert.Contains("--proxy-server=\"http://192.0.2.7:8889\"", args);
        Assert.Contains("--user-data-dir=\"C:\\p\\Flow-chrome\"", args);
        Assert.EndsWith($"--app=\"{FlowWindow.StartUrl}\"", args);

        Assert.EndsWith($"--start-maximized \"{FlowWindow.StartUrl}\"", FlowWindow.Args(chrome with { Id = "opera" }, Node, FlowWindow.StartUrl));
        Assert.Equal($"-profile \"C:\\p\\ff\" \"{FlowWindow.StartUrl}\"",
            FlowWindow.Args(new FlowBrowser("firefox", "Firefox", "firefox.exe", true, @"C:\p\ff"), Node, FlowWindow.StartUrl));
    }

    [Fact]
    public void FirefoxPrefsPointBothProxiesAtTheNode()
    {
        var ff = new FlowBrowser("firefox", "Firefox", "firefox.exe", true, Directory.CreateDirectory(Path.Combine(Root, "ff")).FullName);
        FlowWindow.WriteFirefoxPrefs(ff, Node);

        var lines = File.ReadAllLines(Path.Combine(ff.ProfileDir, "user.js"));
        Assert.Contains("user_pref(\"network.proxy.http\", \"192.0.2.7\");", lines);
        Assert.Contains("user_pref(\"network.proxy.ssl_port\", 8889);", lines);
        Assert.Contains("user_pref(\"network.proxy.failover_direct\", false);", lines);
        Assert.DoesNotContain(lines, l => l.Contains("True") || l.Contains("False"));
    }

    [Fact]
    public async Task OpenIsRefusedWhileTheModeIsOff()
    {
        var (ok, reason) = await FlowWindow.Open("тест");
        Assert.False(ok);
        Assert.StartsWith("Сначала включите режим Obronix AI", reason);
        Assert.Contains("не открыто", FlowWindow.LastResult);
    }
}
