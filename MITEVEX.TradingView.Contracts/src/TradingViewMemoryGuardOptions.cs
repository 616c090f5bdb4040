/*
 * Memory-guard limits for the chart's JavaScript heap, plus the exception for an exceeded budget.
 */
namespace MITEVEX.TradingView;

public sealed record TradingViewMemoryGuardOptions
{
    public bool Enabled { get; init; } = true;

    public ulong BudgetBytes { get; init; } = 512UL * 1024 * 1024;

    public ulong CriticalBytes { get; init; } = 768UL * 1024 * 1024;

    public int ConsecutiveSamples { get; init; } = 3;

    public void Validate()
    {
        // Rejects a zero budget, a critical limit below the budget (for example, a 512 MiB budget
        // with a 256 MiB critical limit) or fewer than one sample. The reported parameter name is
        // BudgetBytes in every case.
        if (BudgetBytes == 0 || CriticalBytes < BudgetBytes || ConsecutiveSamples < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(BudgetBytes),
                "Memory budgets must be positive, the critical budget must be at least the normal budget, and at least one sample is required.");
        }
    }
}

public sealed class TradingViewMemoryBudgetExceededException(string details) : Exception(
    "The chart exceeded its JavaScript memory budget. " + details);
