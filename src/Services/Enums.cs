/*
 * Status values for checks, outcomes of enabling the paid mode, and tray menu commands.
 */
namespace Obronix.AI.Services;

public enum CheckStatus
{
    Ok = 0,
    Warn = 1,
    Fail = 2,
    Info = 3,
}

public enum PaidResult
{
    Enabled = 0,
    Failed = 1,
    NeedPayment = 2,
}

public enum TrayCommand
{
    Open = 0,
    Toggle = 1,
    Diagnose = 2,
    Logs = 3,
    Privacy = 4,
    Exit = 5,
}
