/*
 * Raised when table or column attributes can't be resolved, such as a type lacking TableAttribute
 * or a named property missing from a type.
 */
namespace TEMImage.Shared.Database.Attributes
{
    public class ColumnAttributesException : Exception
    {
        public ColumnAttributesException ()
        {
        }

        public ColumnAttributesException (string message) : base(message)
        {
        }

        public ColumnAttributesException (string message, Exception inner) : base(message, inner)
        {
        }
    }
}
