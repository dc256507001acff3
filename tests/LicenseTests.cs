namespace Obronix.AI.Tests;

public class LicenseTests : DataFolder
{
    [Fact]
    public void FirstTrialGivesThreeDaysThenEnds()
    {
        Assert.False(License.HasAccess());
        Assert.Equal("пробный период ещё не начат", License.Describe());

        License.StartTrial();
        Assert.True(License.TrialActive());
        Assert.Equal(3, License.TrialDaysLeft());
        Assert.Equal("пробный период, осталось 3 дн.", License.Describe());

        TrialStarted(daysAgo: 3.01);
        Assert.False(License.HasAccess());
        Assert.True(License.TrialUsed());
        Assert.Equal("пробный период закончился", License.Describe());
    }

    [Fact]
    public void PaymentAddsPaidDaysOnceAndEarlyRenewalKeepsTheRest()
    {
        Assert.True(License.ApplyPayment("pay-1"));
        Assert.True(License.IsPaid());
        Assert.Equal(License.PaidDays, License.PaidDaysLeft());

        var until = License.PaidUntil();
        Assert.False(License.ApplyPayment("pay-1"));
        Assert.Equal(until, License.PaidUntil());

        Assert.True(License.ApplyPayment("pay-2"));
        Assert.Equal(2 * License.PaidDays, License.PaidDaysLeft());
        Assert.Equal(new[] { "pay-1", "pay-2" }, License.Applied().Keys.Order());
    }

    [Fact]
    public void ExpiryIsNeverMovedBack()
    {
        var later = DateTime.UtcNow.AddDays(40);
        License.SetPaidUntil(later);
        License.SetPaidUntil(DateTime.UtcNow.AddDays(1));
        License.StartTrial();

        Assert.Equal(License.Iso(later), License.Iso(License.PaidUntil()!.Value));
        Assert.True(License.IsPaid());
    }

    [Fact]
    public void CorruptFileCountsAsNoLicenceAndIsKeptAside()
    {
        File.WriteAllText(AppInfo.Data("license.json"), "{ broken");
        Assert.Equal("corrupt", License.FileState());
        Assert.False(License.HasAccess());

        License.StartTrial();
        Assert.Equal("ok", License.FileState());
        Assert.True(License.TrialActive());
        Assert.Single(Directory.GetFiles(AppInfo.Dir, "license.bad.*.json"));
    }
}
