using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using TEMImage.Shared.UI.MessageDialogs;

namespace TEMImage.Shared.Services.Interfaces;

/// <summary>Message, confirmation, prompt and choice dialogs; without an owner they open over the main window.</summary>
public interface IMessageDialog
{
    Task ShowAsync(string title, string message, string? okText = null);
    Task ShowAsync(Window? owner, string title, string message, string? okText = null);
    /// <summary>
    /// Returns a bool: accept versus cancel.
    /// </summary>
    Task<bool> ShowConfirmAsync(string title, string message, string accept, string cancel);
    Task<bool> ShowConfirmAsync(Window? owner, string title, string message, string accept, string cancel);
    Task<bool> ShowConfirmAsync(Window? owner, string title, string message, string accept, string cancel, string? sizeKey);
    Task<bool> ShowConfirmCancelAsync(string title);
    Task<string?> ShowPromptAsync(string title, string message, string accept, string cancel, string? initialText = null);
    /// <summary>
    /// Returns which of the given buttons was pressed.
    /// </summary>
    Task<DialogButtonEnum> ShowAsync(string title, string message, params DialogButtonEnum[] buttons);
    Task<DialogButtonEnum> ShowAsync(Window? owner, string title, string message, params DialogButtonEnum[] buttons);
    /// <summary>
    /// Returns the text of the pressed button, so callers compare it with their own labels.
    /// </summary>
    Task<string?> ShowActionSheetAsync(string title, string cancel, string? destruction, params string[] buttons);
    Task<string?> ShowActionSheetAsync(string title, string? message, string cancel, string? destruction, params string[] buttons);
    /// <summary>
    /// Returns the chosen item text, or null.
    /// </summary>
    Task<string?> ShowSelectionAsync(string title, IReadOnlyList<string> items, string accept, string cancel);
    Task<string?> ShowSelectionAsync(Window? owner, string title, IReadOnlyList<string> items, string accept, string cancel);
}
