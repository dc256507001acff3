namespace Obronix.AI.Tests;

public class PassAndNodesTests : DataFolder
{
    [Fact]
    public async Task SummaryTellsThatTheCheckServerIsUnreachable()
    {
        Assert.Equal((Pass.Health.Unknown, ""), Pass.Summary());

        License.StartTrial();
        await Pass.Tick("тест", force: true);

        Assert.Null(Pass.Read());
        Assert.Equal(0, Pass.LastTicket!.Value.Code);
        Assert.True(Pass.TicketRetryAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Equal((Pass.Health.Problem, "Нет связи с сервером проверки подписки – повторим через минуту."), Pass.Summary());
    }

    [Fact]
    public void OnlyOurPacAddressesCountAsOurs()
    {
        Assert.True(Nodes.IsOurPacUrl(Nodes.All[1].PacUrl.ToUpperInvariant()));
        Assert.True(Nodes.IsOurPacUrl(" " + Nodes.FreePacUrl + " "));
        Assert.True(Nodes.IsOurPacUrl($"http://127.0.0.1:{PacServer.Port}/proxy.pac"));
        Assert.False(Nodes.IsOurPacUrl($"http://127.0.0.1:{PacServer.Port + 1}/proxy.pac"));
        Assert.False(Nodes.IsOurPacUrl("https://other.example/proxy.pac"));
        Assert.False(Nodes.IsOurPacUrl(null));
    }

    [Fact]
    public async Task ChooseKeepsThePinnedNodeWhenNoSummaryComes()
    {
        Nodes.Pin("nl2");
        Nodes.Pin("unknown");
        var before = DateTimeOffset.UtcNow.AddSeconds(-1);

        var chosen = await Nodes.Choose("тест");
        Assert.Equal("nl2", chosen.Id);
        Assert.Equal("nl2", Nodes.Current.Id);
        Assert.True(Nodes.ChosenAt > before);
    }
}
