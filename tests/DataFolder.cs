using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obronix.AI.Tests;

/// <summary>
/// Каждый тест – своя пустая папка данных: на Linux LocalApplicationData следует за XDG_DATA_HOME.
/// Тесты идут по очереди: службы программы статические.
/// </summary>
public abstract class DataFolder
{
    protected readonly string Root = Directory.CreateTempSubdirectory("obronix-test-").FullName;

    protected DataFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);

    /// <summary>Лицензия с пробным периодом, начатым days дней назад.</summary>
    protected static void TrialStarted(double daysAgo) => License.Write(p =>
    {
        p["trialUsed"] = true;
        p["trialStartDate"] = License.Iso(DateTime.UtcNow.AddDays(-daysAgo));
        p["expiryDate"] = License.Iso(DateTime.UtcNow.AddDays(License.TrialDays - daysAgo));
    });

    protected static JsonArray Arr(params string[] items) => new(items.Select(s => (JsonNode?)s).ToArray());
}
