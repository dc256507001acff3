namespace Obronix.AI.Services;

/// <summary>
/// Браузер, который пользователь выбирает сам: идентификатор, имя, исполняемый файл,
/// признак Firefox и каталог профиля.
/// </summary>
public sealed record FlowBrowser(string Id, string Name, string Exe, bool Firefox, string ProfileDir);
