namespace Obronix.AI;

internal static class BuildInfo
{
    /// <summary>Пробный период у новой установки, дней.</summary>
    public const int TrialDays = 3;
    public const bool Diag = false;
}

/// <summary>Общие секреты.</summary>
internal static class Secrets
{
    // id HTTP-сервиса «Режим Obronix AI» в ЮKassa.
    public const string ShopId = "YOUR_SHOP_ID";
    public const string ShopKey = "YOUR_SECRET_KEY";
    public const string PassSalt = "YOUR_PASS_SALT";
    public const string DevProxyPass = "YOUR_PROXY_PASSWORD";
}
