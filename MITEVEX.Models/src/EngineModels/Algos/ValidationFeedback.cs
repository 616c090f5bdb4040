/*
 * Describes one validation finding: the property concerned, a message and the feedback type.
 */
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Models.EngineModels.Algos;

public class ValidationFeedback
{
    public ValidationFeedback()
    {
    }

    /// <summary>
    /// This constructor leaves ValidationFeedbackType at its enum default.
    /// </summary>
    public ValidationFeedback(string propertyName, string message)
    {
        PropertyName = propertyName;
        Message = message;
    }

    public string PropertyName { get; set; }
    public string Message {get; set;}
    public ValidationFeedbackType ValidationFeedbackType { get; set; }
}
