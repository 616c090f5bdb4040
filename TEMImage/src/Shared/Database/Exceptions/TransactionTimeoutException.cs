/*
 * Timeout counterpart of the transaction cancellation error: a DatabaseTimeoutException whose
 * message names both the waiting and the blocking transaction sources.
 */
namespace TEMImage.Shared.Database.Exceptions;

public class TransactionTimeoutException : DatabaseTimeoutException
{
    /// <summary>
    /// Identical names get the self-wait hint; different ones read, for example,
    /// "Transaction(Import) timed out while waiting for Export to finish."
    /// </summary>
    private static string CreateMessage(string transactionSource, string blockingSource)
    {
        if (transactionSource == blockingSource)
        {
            return
                "Timeout while waiting for transaction, but source is the same as blocking source. Consider using InTransaction, if its acceptable for the operations to be part of the same transaction.";
        }

        return $"Transaction({transactionSource}) timed out while waiting for {blockingSource} to finish.";
    }

    public TransactionTimeoutException(string transactionSource, string blockingSource)
        : base(CreateMessage(transactionSource, blockingSource))
    {
    }

    public TransactionTimeoutException(string transactionSource, string blockingSource, Exception inner)
        : base(CreateMessage(transactionSource, blockingSource), inner)
    {
    }
}
