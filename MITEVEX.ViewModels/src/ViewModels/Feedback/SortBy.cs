/*
 * Keys for sorting feedback entries: time, severity, exchange or message type.
 */
namespace MITEVEX.ViewModels.ViewModels.Feedback;

public enum SortBy
{
    Time,
    Severity,
    Exchange,
    MessageType
}
