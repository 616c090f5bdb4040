/*
 * A plain exception type, built with or without a message.
 */
namespace MITEVEX.Models.EngineModels;

public class SWException : Exception
{
    public SWException()
    {
    }

    public SWException(string message) : base(message)
    {
    }
}
