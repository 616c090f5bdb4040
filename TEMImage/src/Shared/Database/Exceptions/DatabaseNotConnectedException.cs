/*
 * Signals work attempted without a database connection, always with the same fixed message,
 * optionally wrapping the underlying cause.
 */
namespace TEMImage.Shared.Database.Exceptions;

public class DatabaseNotConnectedException : Exception
{
    private const string DefaultMessage = "Database not connected";

    public DatabaseNotConnectedException()
        : base(DefaultMessage)
    {
    }

    public DatabaseNotConnectedException(Exception innerException)
        : base(DefaultMessage, innerException)
    {
    }
}
