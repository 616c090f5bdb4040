namespace MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

/// <summary>
/// A message shown in the desktop program when the automation fires.
/// </summary>
public class ToastNotificationParameters : INotificationParameters
{
    public NotificationType NotificationType => NotificationType.Toast;

    public string? ToastMessage { get; set; }

    public string GetDisplayString() => "Desktop notification";
}

/// <summary>
/// A message sent to the user's Telegram chat when the automation fires.
/// </summary>
public class TelegramNotificationParameters : INotificationParameters
{
    public NotificationType NotificationType => NotificationType.Telegram;

    public string? Message { get; set; }

    public string GetDisplayString() => "Telegram message";
}

/// <summary>
/// Body posted to FullURL when the automation fires.
/// </summary>
public class WebhookNotificationParameters : INotificationParameters
{
    public NotificationType NotificationType => NotificationType.Webhook;

    public string FullURL { get; set; }
    public string? Body { get; set; }

    public string GetDisplayString() => $"Webhook to {FullURL}";
}
