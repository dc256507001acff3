using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Obronix.AI.Tests;

public class PacServerTests : DataFolder, IDisposable
{
    // Адрес узла не разрешается здесь: фоновое обновление кэша просто не удаётся.
    private const string Remote = "https://ai.obronix.example/proxy-v2.pac";
    private const string Pac = "function FindProxyForURL(url, host) { return \"PROXY node:8889\"; }";
    private static readonly HttpClient Http = Net.Make(TimeSpan.FromSeconds(20));

    public void Dispose() => PacServer.Stop();

    [Fact]
    public async Task ServesTheCachedPacOnLoopback()
    {
        JsonFile.Write(AppInfo.Data("pac-cache.json"), new JsonObject { [Remote] = new JsonObject { ["content"] = Pac } });
        PacServer.CurrentPacUrl = Remote;
        PacServer.Start();

        Assert.StartsWith("http://127.0.0.1:", PacServer.LocalUrl);
        using var r = await Http.GetAsync(PacServer.LocalUrl);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("cache", r.Headers.GetValues("X-Obronix-Pac-Source").Single());
        Assert.Equal(Pac, await r.Content.ReadAsStringAsync());
        Assert.True(await PacServer.Verify(PacServer.LocalUrl));
    }

    [Fact]
    public async Task AnswersErrorsWithoutACopyOrForOtherPaths()
    {
        PacServer.CurrentPacUrl = Remote;
        PacServer.Start();

        using var missing = await Http.GetAsync(PacServer.LocalUrl);
        Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        using var other = await Http.GetAsync($"http://127.0.0.1:{PacServer.Port}/other");
        Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);

        var (ok, detail) = await PacServer.Probe(PacServer.LocalUrl);
        Assert.False(ok);
        Assert.StartsWith("ответ 500", detail);
    }
}
