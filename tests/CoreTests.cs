namespace Obronix.AI.Tests;

public class CoreTests : DataFolder
{
    [Fact]
    public async Task FirstEnableStartsTheTrialAndFailsOnAnUnreachablePac()
    {
        var (result, text) = await Core.RequestPaid();

        Assert.True(License.TrialActive());
        Assert.Equal(PaidResult.Failed, result);
        Assert.Equal("Файл настроек прокси недоступен. Проверьте интернет и повторите.", text);
        Assert.NotEqual("paid", Core.Mode);
        Assert.False(PacServer.Running);
    }

    [Fact]
    public async Task UsedTrialWithoutPaymentNeedsPaymentAndStartsNothing()
    {
        TrialStarted(daysAgo: 10);

        var (result, text) = await Core.RequestPaid();

        Assert.Equal(PaidResult.NeedPayment, result);
        Assert.Equal("Доступа нет: пробный период закончился.", text);
        Assert.False(License.TrialActive());
        Assert.False(PacServer.Running);
        Assert.Null(JsonFile.Str(Settings.Snapshot(), "appNode"));
    }

    [Fact]
    public async Task RestoreRefusesAMalformedPaymentNumberWithoutAsking()
    {
        foreach (var id in new[] { "123", "2419a771-000f-5000-9000-1edaf29243f2x", "2419a771_000f_5000_9000_1edaf29243f2" })
        {
            var (ok, text) = await Core.RestoreByPayment(id);
            Assert.False(ok);
            Assert.StartsWith("Номер платежа – 36 знаков", text);
        }
        Assert.DoesNotContain(Log.Tail(50), l => l.Contains("ЮKassa"));
    }

    [Fact]
    public async Task RestoreWithAWellFormedNumberReportsTheUnreachablePaymentServer()
    {
        var (ok, text) = await Core.RestoreByPayment(" 2419a771-000f-5000-9000-1edaf29243f2 ");
        Assert.False(ok);
        Assert.StartsWith("Платёж не найден или нет связи", text);
        Assert.False(License.IsPaid());
    }

    [Fact]
    public async Task PayWithoutNetworkGivesThePaymentServerErrorAndLeavesNothingPending()
    {
        var (ok, text) = await Core.Pay("user@mail.example");

        Assert.False(ok);
        Assert.Equal("Платёж не создан: нет связи с сервером оплаты", text);
        Assert.Null(License.PendingId());
    }
}
