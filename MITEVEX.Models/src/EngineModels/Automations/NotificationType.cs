namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// Telegram is zero, so an unset notification type reads as Telegram.
    /// </summary>
    public enum NotificationType
    {
        Telegram = 0,
        Webhook = 1,
        Toast = 2,

        // Names other parts of the program give these values, and values only they use.
        ToastNotification = Toast,
        Desktop = Toast,
        Message = 3
    }
}
