/*
 * TimeoutException for database work with a fixed message; the protected constructors let
 * subclasses such as transaction timeouts supply their own text.
 */
namespace TEMImage.Shared.Database.Exceptions;

public class DatabaseTimeoutException : TimeoutException
{
    public DatabaseTimeoutException()
        : base("Database operation timed out.")
    {
    }

    public DatabaseTimeoutException(Exception inner)
        : base("Database operation timed out.", inner)
    {
    }

    protected DatabaseTimeoutException(string message)
        : base(message)
    {
    }

    protected DatabaseTimeoutException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
