/*
 * Reports a missing table, filling the message with whatever the TableName() extension returns for
 * the given type.
 */
using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Exceptions;

public class TableNotFoundException : Exception
{
    private const string errorMessage = "Table \"{0}\" not found in database.";

    public TableNotFoundException(Type tableType)
        : base(string.Format(errorMessage, tableType.TableName()))
    {
    }

    public TableNotFoundException(Type tableType, Exception innerException)
        : base(string.Format(errorMessage, tableType.TableName()), innerException)
    {
    }
}
