/*
 * Signals that a database being created already exists, with a default message used when the
 * caller gives none.
 */
namespace TEMImage.Shared.Database.Exceptions;

public class DatabaseExistsException : Exception
{
    private const string DefaultMessage = "Database already exists.";

    public DatabaseExistsException()
        : base(DefaultMessage)
    {
    }

    public DatabaseExistsException(string message)
        : base(message)
    {
    }

    public DatabaseExistsException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
