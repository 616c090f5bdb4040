/*
 * Shows a modal window with a title, a message, an optional prompt text box or custom content, and
 * a row of buttons, and reports which button closed it. The static helpers build a
 * MessageDialogViewModel through Create, then ShowForResult shows the window and returns the
 * stored button value. A button click goes through OnButtonClick, and CloseWithButton records the
 * value before closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Lang;
using TEMImage.Shared.UI.Controls;
using TEMImage.Shared.UI.MessageDialogs.ViewModels;
using TEMImage.Shared.UI.Windowing;
using TEMImage.Shared.Utilities.UIConverters;

namespace TEMImage.Shared.UI.MessageDialogs;

public partial class MessageDialog : Window
{
    private readonly IDisposable? _nativeWindowStylesRegistration;

    /// <summary>
    /// When set, a clicked button for which this returns false leaves the dialog open and records
    /// nothing.
    /// </summary>
    public Func<MessageDialogButtonViewModel, bool>? CanCloseWithButton { get; set; }

    /// <summary>
    /// Starts as Cancel, so a close that no button caused returns Cancel.
    /// </summary>
    private DialogButtonEnum _selectedButton = DialogButtonEnum.Cancel;

    public MessageDialog()
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        // The header's close button closes in code, so OnClosing keeps Cancel rather than
        // resetting it.
        HeaderPanel.CloseCommand = new RelayCommand(CloseAsCancel);
    }

    public void OnButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button
            || button.DataContext is not MessageDialogButtonViewModel buttonViewModel)
            return;

        if (CanCloseWithButton is not null && !CanCloseWithButton(buttonViewModel))
            return;

        CloseWithButton(buttonViewModel.ButtonValue);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // A close that the window system starts, not Close() in code, counts as Cancel even after
        // an earlier button value.
        if (!e.IsProgrammatic)
            _selectedButton = DialogButtonEnum.Cancel;

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases the taskbar style registration made in the constructor, if there is one.
        _nativeWindowStylesRegistration?.Dispose();
        base.OnClosed(e);
    }

    private void CloseAsCancel()
        => CloseWithButton(DialogButtonEnum.Cancel);

    private void CloseWithButton(DialogButtonEnum button)
    {
        _selectedButton = button;
        Close();
    }

    public static async Task ShowOk(
        Window owner,
        string title,
        string message,
        string okText)
    {
        await Show(owner, title, message, [new MessageDialogButtonViewModel(okText, DialogButtonEnum.Ok)]);
    }

    /// <summary>
    /// The accept button is marked as danger only when its text equals the localized Delete label
    /// exactly (ordinal comparison).
    /// </summary>
    public static async Task<bool> ShowConfirm(
        Window owner,
        string title,
        string message,
        string accept,
        string cancel,
        double? width = null)
        => await Show(
            owner,
            title,
            message,
            [
                new MessageDialogButtonViewModel(cancel, DialogButtonEnum.Cancel),
                new MessageDialogButtonViewModel(
                    accept,
                    DialogButtonEnum.Ok,
                    isDanger: string.Equals(accept, TEMImage.Lang.Resources.Button_Delete, StringComparison.Ordinal)),
            ],
            width) == DialogButtonEnum.Ok;

    public static async Task<string?> ShowPrompt(
        Window? owner,
        string title,
        string message,
        string accept,
        string cancel,
        string? initialText)
    {
        var dialog = Create(
            title,
            message,
            [
                new MessageDialogButtonViewModel(cancel, DialogButtonEnum.Cancel),
                new MessageDialogButtonViewModel(accept, DialogButtonEnum.Ok),
            ],
            isPrompt: true,
            initialText: initialText);

        // Focus and select-all wait until the text box is in the visual tree, so typing replaces
        // the initial text at once.
        dialog.PromptInput.AttachedToVisualTree +=
            (_, _) =>
            {
                dialog.PromptInput.Focus();
                dialog.PromptInput.SelectAll();
            };

        var result = await dialog.ShowForResult(owner!);
        // The text is read only for Ok, so Cancel or a window close returns null.
        return result == DialogButtonEnum.Ok ? dialog.PromptInput.Text : null;
    }

    public static async Task<DialogButtonEnum> Show(
        Window owner,
        string title,
        string message,
        IEnumerable<MessageDialogButtonViewModel> buttons,
        double? width = null)
    {
        var dialog = Create(title, message, buttons);
        // The pattern skips null, zero and negative widths, which leaves the default width in
        // place.
        if (width is > 0)
            dialog.Width = width.Value;

        return await dialog.ShowForResult(owner);
    }

    private static MessageDialog Create(
        string title,
        string message,
        IEnumerable<MessageDialogButtonViewModel> buttons,
        bool isPrompt = false,
        string? initialText = null,
        object? customContent = null)
        => new()
        {
            DataContext = new MessageDialogViewModel
            {
                Title = title,
                Message = message,
                IsPrompt = isPrompt,
                PromptText = initialText ?? string.Empty,
                CustomContent = customContent,
                Buttons = buttons,
            },
        };

    public static MessageDialog CreateCustom(
        string title,
        object customContent,
        IEnumerable<MessageDialogButtonViewModel> buttons)
        => Create(title, string.Empty, buttons, customContent: customContent);

    public async Task<DialogButtonEnum> ShowForResult(Window owner)
    {
        // The owner can be null here despite its type, because ShowPrompt passes a nullable owner
        // with the ! operator.
        WindowStartupLocation = owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;

        if (owner is not null)
        {
            // If ShowDialog throws, the exception is dropped and control falls through to the
            // modeless path below.
            try
            {
                await ShowDialog(owner);
                return _selectedButton;
            }
            catch
            {
            }
        }

        // With no usable owner, the window is shown modeless, and the method waits for Closed
        // through this completion source, so the button value is read only after the window has
        // gone.
        var tcs = new TaskCompletionSource<object?>();
        Closed += (_, _) => tcs.TrySetResult(null);
        Show();
        await tcs.Task;

        return _selectedButton;
    }
}
