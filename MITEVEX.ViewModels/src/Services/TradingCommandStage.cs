/*
 * Names the preparing, confirmation and executing stages of a trading command.
 */
namespace MITEVEX.ViewModels.Services;

public enum TradingCommandStage
{
    Preparing,
    AwaitingConfirmation,
    Executing
}
