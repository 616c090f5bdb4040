/*
 * Plain data holder for a message dialog: title, message, optional prompt text, the buttons and
 * optional custom content. It raises no change notifications, so bindings do not see values set
 * after they read them.
 */
using System;
using System.Collections.Generic;

namespace TEMImage.Shared.UI.MessageDialogs.ViewModels; 

public class MessageDialogViewModel {
    public string Title { get; set; } = String.Empty;
    public string Message { get; set; } = String.Empty;
    public bool IsPrompt { get; set; } = false;
    public string PromptText { get; set; } = string.Empty;
    public IEnumerable<MessageDialogButtonViewModel> Buttons { get; set; } = Array.Empty<MessageDialogButtonViewModel>();
    public object? CustomContent { get; set; } = null;
    public bool HasCustomContent => CustomContent is not null;
}
