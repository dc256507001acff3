namespace Obronix.AI.Services;

public enum CheckStatus { Pass, Fail, Info, Skip }

public sealed record CheckItem(string Name, CheckStatus Status, string Detail, string Raw = null,
    bool ReportOnly = false);
