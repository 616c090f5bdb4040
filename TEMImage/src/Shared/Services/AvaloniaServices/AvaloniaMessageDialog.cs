/*
 * Shows the themed message, confirm, prompt, action-sheet and selection dialogs, each parented to
 * the best window available at that moment. Owner resolution first tries a caller-supplied window,
 * then the resolver's main window, and then descends into that window's active owned windows, so a
 * dialog opened from a child window sits above that child. Action-sheet and selection dialogs are
 * shown modally when an owner is found. If ShowDialog throws, or no owner exists, they are shown
 * unowned, and the call awaits the Closed event instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.MessageDialogs;
using TEMImage.Shared.UI.MessageDialogs.ViewModels;
using TEMImage.Shared.UI.Views.Dialogs;

namespace TEMImage.Shared.Services.AvaloniaServices;

/// <summary>
/// <see cref="IMessageDialog"/> implementation backed by the themed <see cref="MessageDialog"/>
/// window. Parents the dialog to a usable owner resolved from the supplied resolver when one is
/// available and otherwise shows it as an unowned window.
/// </summary>
/// <param name="getOwner">Resolves the current owner window when the dialog is shown.</param>
public sealed class AvaloniaMessageDialog(Func<Window?> getOwner) : IMessageDialog
{
    /// <summary>
    /// The resolver is called on every request, so the owner reflects the windows open at show
    /// time, not at construction.
    /// </summary>
    private readonly Func<Window?> _getOwner = getOwner;

    /// <summary>
    /// A usable owner must exist and be both visible and enabled, because a hidden or disabled
    /// window cannot host a modal dialog.
    /// </summary>
    private Window? GetUsableOwner(Window? preferredOwner = null)
    {
        if (IsUsableOwner(preferredOwner))
            return preferredOwner;

        Window? mainOwner = _getOwner();
        // If the main window is hidden or disabled, the dialog is shown unowned. Its owned windows
        // are not searched in that case.
        if (mainOwner is null || !mainOwner.IsVisible || !mainOwner.IsEnabled)
            return null;

        // Example: main window M owns A, and A owns an active B; the result is B. If neither A nor
        // B is active, the result is M.
        return FindActiveOwnedWindow(mainOwner) ?? mainOwner;
    }

    private static bool IsUsableOwner(Window? owner) =>
        owner is not null && owner.IsVisible && owner.IsEnabled;

    /// <summary>
    /// Depth-first search over owned windows. A hidden or disabled window is skipped together with
    /// its whole subtree.
    /// </summary>
    private static Window? FindActiveOwnedWindow(Window owner)
    {
        foreach (Window ownedWindow in owner.OwnedWindows)
        {
            if (!IsUsableOwner(ownedWindow))
                continue;

            // A deeper active window wins over its own parent, so the innermost active window is
            // returned.
            Window? descendant = FindActiveOwnedWindow(ownedWindow);
            if (descendant is not null)
                return descendant;

            if (ownedWindow.IsActive)
                return ownedWindow;
        }

        return null;
    }

    private static async Task ShowWithFallbackAsync(Window dlg, Window? owner)
    {
        ConfigureStartupLocation(dlg, owner);
        if (owner is not null)
        {
            try
            {
                await dlg.ShowDialog(owner);
                return;
            }
            catch
            {
                // If the owner cannot host the dialog, fall back to an unowned window.
            }
        }

        dlg.Show();
        await WhenClosed(dlg);
    }

    private static void ConfigureStartupLocation(Window dlg, Window? owner)
    {
        // An unowned dialog is centred on the screen, since there is no owner to centre on.
        dlg.WindowStartupLocation = owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
    }

    /// <inheritdoc />
    public async Task ShowAsync(string title, string message, string? okText = null) =>
        await ShowAsync(null, title, message, okText);

    /// <inheritdoc />
    public async Task ShowAsync(Window? owner, string title, string message, string? okText = null) =>
        await MessageDialog.ShowOk(GetUsableOwner(owner), title, message, okText ?? Lang.Resources.Button_OK);

    /// <inheritdoc />
    public async Task<bool> ShowConfirmAsync(string title, string message, string accept, string cancel) =>
        await ShowConfirmAsync(null, title, message, accept, cancel);

    /// <inheritdoc />
    public async Task<bool> ShowConfirmAsync(Window? owner, string title, string message, string accept, string cancel) =>
        await MessageDialog.ShowConfirm(GetUsableOwner(owner), title, message, accept, cancel);

    /// <inheritdoc />
    public async Task<bool> ShowConfirmAsync(Window? owner, string title, string message, string accept, string cancel, string? widthResourceKey)
    {
        Window? resolvedOwner = GetUsableOwner(owner);
        // A missing key or a non-double resource gives null, which passes no explicit width to the
        // dialog.
        double? width = TryResolveDoubleResource(widthResourceKey);
        return await MessageDialog.ShowConfirm(resolvedOwner, title, message, accept, cancel, width);
    }

    private static double? TryResolveDoubleResource(string? resourceKey)
    {
        // The lookup uses the current theme variant, so theme-specific widths are resolved.
        if (resourceKey is not null && Application.Current is { } app &&
            app.TryFindResource(resourceKey, Application.Current.ActualThemeVariant, out object? resource) &&
            resource is double width)
            return width;
        return null;
    }

    /// <inheritdoc />
    public async Task<bool> ShowConfirmCancelAsync(string title) =>
        await ShowConfirmAsync(title, Lang.Resources.Generic_CancelConfirm, Lang.Resources.Button_Yes, Lang.Resources.Button_No);

    /// <inheritdoc />
    public async Task<string?> ShowPromptAsync(string title, string message, string accept, string cancel, string? initialText = null) =>
        await MessageDialog.ShowPrompt(GetUsableOwner(), title, message, accept, cancel, initialText);

    /// <inheritdoc />
    public async Task<DialogButtonEnum> ShowAsync(string title, string message, params DialogButtonEnum[] buttons) =>
        await ShowAsync(null, title, message, buttons);

    /// <inheritdoc />
    public async Task<DialogButtonEnum> ShowAsync(Window? owner, string title, string message, params DialogButtonEnum[] buttons) =>
        await MessageDialog.Show(
            GetUsableOwner(owner),
            title, message,
            buttons.Select(b => new MessageDialogButtonViewModel(b))
        );

    /// <inheritdoc />
    public async Task<string?> ShowActionSheetAsync(string title, string cancel, string? destruction, params string[] buttons) =>
        await ShowActionSheetAsync(title, null, cancel, destruction, buttons);

    /// <inheritdoc />
    public async Task<string?> ShowActionSheetAsync(string title, string? message, string cancel, string? destruction, params string[] buttons)
    {
        // The dialog is configured before it is shown, so its contents are in place when it opens.
        var dlg = new ActionSheetDialog();
        dlg.Configure(title, message, cancel, destruction, buttons);
        // No preferred owner is passed here, so the owner always comes from the resolver's window
        // tree.
        Window? owner = GetUsableOwner();
        ConfigureStartupLocation(dlg, owner);
        if (owner is not null)
        {
            try
            {
                await dlg.ShowDialog(owner);
                // SelectedResult is read after the modal call returns, which happens when the
                // dialog closes.
                return dlg.SelectedResult;
            }
            catch
            {
                // If the owner cannot host the dialog, fall back to an unowned window.
            }
        }

        // Fallback path: Show does not wait, so the Closed event provides the completion point
        // before the result is read.
        dlg.Show();
        await WhenClosed(dlg);
        return dlg.SelectedResult;
    }

    /// <inheritdoc />
    public async Task<string?> ShowSelectionAsync(string title, System.Collections.Generic.IReadOnlyList<string> items, string accept, string cancel) =>
        await ShowSelectionAsync(null, title, items, accept, cancel);

    /// <inheritdoc />
    public async Task<string?> ShowSelectionAsync(Window? owner, string title, System.Collections.Generic.IReadOnlyList<string> items, string accept, string cancel)
    {
        var dlg = new SelectionDialog();
        dlg.Configure(title, items, accept, cancel);
        // Unlike the action sheet, a caller-supplied owner is tried first here.
        Window? resolvedOwner = GetUsableOwner(owner);
        ConfigureStartupLocation(dlg, resolvedOwner);
        if (resolvedOwner is not null)
        {
            try
            {
                await dlg.ShowDialog(resolvedOwner);
                return dlg.SelectedResult;
            }
            catch
            {
                // If the owner cannot host the dialog, fall back to an unowned window.
            }
        }

        dlg.Show();
        await WhenClosed(dlg);
        return dlg.SelectedResult;
    }

    /// <summary>
    /// Turns a window's Closed event into an awaitable task. It must be attached before the window
    /// can close, or the task would never complete.
    /// </summary>
    private static Task WhenClosed(Window w)
    {
        var tcs = new TaskCompletionSource<object?>();
        w.Closed += (_, _) => tcs.TrySetResult(null);
        return tcs.Task;
    }
}
