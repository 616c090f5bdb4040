/*
 * Cancellation raised while one transaction source waited for another; the message is built from
 * both source names, and the token is passed on to the base class.
 */
namespace TEMImage.Shared.Database.Exceptions;

public class TransactionCanceledException : DatabaseOperationCanceledException
{
    /// <summary>
    /// Equal names (compared ordinally) mean a source waited on itself; otherwise ("Import",
    /// "Export") gives "Transaction(Import) was canceled while waiting for Export to finish."
    /// </summary>
    private static string CreateMessage(string transactionSource, string blockingSource)
    {
        if (transactionSource == blockingSource)
        {
            return
                "Canceled while waiting for transaction, but source is the same as blocking source. Consider using InTransaction if its acceptable for the operations to be part of the same transaction.";
        }

        return $"Transaction({transactionSource}) was canceled while waiting for {blockingSource} to finish.";
    }

    public TransactionCanceledException(string transactionSource, string blockingSource, CancellationToken ct)
        : base(CreateMessage(transactionSource, blockingSource), ct)
    {
    }

    public TransactionCanceledException(string transactionSource, string blockingSource, Exception inner,
        CancellationToken ct)
        : base(CreateMessage(transactionSource, blockingSource), inner, ct)
    {
    }
}
