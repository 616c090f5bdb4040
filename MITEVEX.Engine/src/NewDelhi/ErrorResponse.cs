/*
 * Holds an error text and the id of the message it answers.
 */
namespace MITEVEX.Engine.NewDelhi;

public class ErrorResponse
{
    public uint OriginalMessageId
    {
        get;
        set;
    }

    public string? Message
    {
        get;
        set;
    }
}
