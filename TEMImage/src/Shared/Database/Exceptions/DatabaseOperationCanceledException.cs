/*
 * Cancellation error for database work that keeps the CancellationToken which triggered it, so
 * handlers for OperationCanceledException still see the token. The protected constructors let
 * subclasses supply their own message.
 */
namespace TEMImage.Shared.Database.Exceptions;

public class DatabaseOperationCanceledException : OperationCanceledException
{
    public DatabaseOperationCanceledException(CancellationToken ct)
        : base("Database operation canceled", ct)
    {
    }

    public DatabaseOperationCanceledException(Exception inner, CancellationToken ct)
        : base($"Database operation canceled", inner, ct)
    {
    }

    protected DatabaseOperationCanceledException(string message, CancellationToken ct)
        : base(message, ct)
    {
    }

    protected DatabaseOperationCanceledException(string message, Exception inner, CancellationToken ct)
        : base(message, inner, ct)
    {
    }
}
