/*
 * Sends an automation's notification, choosing the channel by the model's runtime type. A toast
 * goes to the funnel's AppFeedback, and a webhook posts a body to its URL. Any other kind is only
 * logged as not sent. Message and body templates are first filled from the automation's runtime
 * values, with name and actions summary as the fallback. Every outcome and every exception is
 * logged and raised on LogItemAdded. The result is true only when the message went out.
 */
using System.Net.Http;
using System.Text;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Notifications;
using MITEVEX.Models.Logging;

namespace MITEVEX.Engine.Automations.Notifications;

/// <summary>
/// Tells the user that an automation ran: a desktop notification through the funnel, with the
/// automation as its sender, or a POST to a webhook. "[@Name]" in a message or body is replaced
/// by the value the automation published under that name, such as a condition's trigger price.
/// </summary>
internal class NotificationWorker
{
    /// <summary>
    /// One client is shared by every worker. A post that runs past 30 seconds throws, and the catch
    /// below reports it as a failure.
    /// </summary>
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly IFilePerProcessLogger<AutomationLogItemBase> _logger;
    private readonly AutomationServicePackage _automationServicePackage;

    public NotificationWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, NotificationModelBase notificationModel, AutomationServicePackage automationServicePackage)
    {
        _logger = logger;
        NotificationModel = notificationModel;
        _automationServicePackage = automationServicePackage;
    }

    public NotificationModelBase NotificationModel { get; }

    /// <summary>
    /// True when the notification went out.
    /// </summary>
    public async Task<bool> SendNotification(AutomationModel model, string actionsSummary)
    {
        try
        {
            switch (NotificationModel)
            {
                case ToastNotificationModel toast:
                    // Fill returns null for a null or whitespace template, so a blank message on
                    // automation "Alpha" with summary "2 actions" sends "Alpha: 2 actions".
                    var message = Fill(toast.Parameters.ToastMessage, model) ?? $"{model.Name}: {actionsSummary}";
                    await _automationServicePackage.Funnel.AppFeedback(message, LoggerLevel.Info, sender: model);
                    Log($"Desktop notification sent: {message}", AutomationLogLevel.Info);
                    return true;
                case WebhookNotificationModel webhook:
                    var body = Fill(webhook.Parameters.Body, model) ?? $"{model.Name}: {actionsSummary}";
                    // The media type is picked from the first non-whitespace character only: a
                    // leading { or [ means application/json, and anything else means text/plain.
                    // The body is never parsed, so malformed JSON is still labelled as JSON.
                    var mediaType = body.TrimStart().StartsWith('{') || body.TrimStart().StartsWith('[') ? "application/json" : "text/plain";
                    using (var response = await _httpClient.PostAsync(webhook.Parameters.FullURL, new StringContent(body, Encoding.UTF8, mediaType)))
                    {
                        // Any answer is logged, but only a 2xx status counts as sent. Other
                        // statuses are logged as warnings and return false.
                        Log($"Webhook {webhook.Parameters.FullURL} answered {(int)response.StatusCode}.", response.IsSuccessStatusCode ? AutomationLogLevel.Info : AutomationLogLevel.Warning);
                        return response.IsSuccessStatusCode;
                    }
                default:
                    // This branch covers every notification model other than toast and webhook.
                    Log($"{NotificationModel.ParameterBase.GetDisplayString()}: no Telegram bot is connected to the automations, so the message was not sent.", AutomationLogLevel.Warning);
                    return false;
            }
        }
        catch (Exception ex)
        {
            // Timeouts, network errors and template errors all end here, so a failed send comes
            // back as false instead of an exception.
            Log($"{NotificationModel.ParameterBase.GetDisplayString()} failed: {ex.Message}", AutomationLogLevel.Warning);
            return false;
        }
    }

    private static string? Fill(string? template, AutomationModel model)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return null;
        }
        // Each key is replaced literally as it stands, in dictionary order. A null value erases
        // the key. Text inserted by an earlier value can itself be rewritten by a later key.
        foreach (var (key, value) in model.Parameters.RuntimeValues)
        {
            template = template.Replace(key, value?.ToString());
        }
        return template;
    }

    private void Log(string message, AutomationLogLevel level)
    {
        // The file log write is not awaited, so listeners on LogItemAdded see the item at once.
        AutomationLogItemBase item = new(message, level, AutomationLogType.NotificationWorker);
        _ = _logger.LogItem(item, level.GetLoggerLevel());
        LogItemAdded?.Invoke(item);
    }

    internal event Action<AutomationLogItemBase>? LogItemAdded;
}
