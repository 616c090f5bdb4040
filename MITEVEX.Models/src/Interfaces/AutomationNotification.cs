/*
 * A notification carrying an automation's name and a message, over NotificationBase.
 */
namespace MITEVEX.Models.Interfaces;

public class AutomationNotification(string name, string message, NotificationInfo info) : NotificationBase(info)
{
    public string Name { get; init; } = name;
    public string Message { get; init; } = message;
}
