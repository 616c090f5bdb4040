/*
 * Wraps each kind of notification parameters in a model with its own Id. The JsonDerivedType
 * attributes write a discriminator, so a saved list of base models reads back as the concrete
 * kinds. Each subclass holds its typed Parameters and returns the same object as ParameterBase,
 * and NotificationType is read from that.
 */
using System.Text.Json.Serialization;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

namespace MITEVEX.Models.EngineModels.Automations.Notifications;

/// <summary>
/// One notification of an automation. Saved and sent as its concrete kind.
/// </summary>
[JsonDerivedType(typeof(ToastNotificationModel), nameof(ToastNotificationModel))]
[JsonDerivedType(typeof(TelegramNotificationModel), nameof(TelegramNotificationModel))]
[JsonDerivedType(typeof(WebhookNotificationModel), nameof(WebhookNotificationModel))]
public abstract class NotificationModelBase
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless an initialiser or deserialisation sets one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Not written to JSON, because the subclass's Parameters property already carries the same
    /// object.
    /// </summary>
    [JsonIgnore]
    public abstract INotificationParameters ParameterBase { get; }

    /// <summary>
    /// Parameters must be set before this is read, since it reads through ParameterBase.
    /// </summary>
    [JsonIgnore]
    public NotificationType NotificationType => ParameterBase.NotificationType;
}

public class ToastNotificationModel : NotificationModelBase
{
    public ToastNotificationParameters Parameters { get; set; }

    public override INotificationParameters ParameterBase => Parameters;
}

public class TelegramNotificationModel : NotificationModelBase
{
    public TelegramNotificationParameters Parameters { get; set; }

    public override INotificationParameters ParameterBase => Parameters;
}

public class WebhookNotificationModel : NotificationModelBase
{
    public WebhookNotificationParameters Parameters { get; set; }

    public override INotificationParameters ParameterBase => Parameters;
}
