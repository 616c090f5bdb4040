/*
 * Convenience overloads for showing dialogs through two services: overlay messages on
 * IOverlayDialogService and windows on IWindowDialogService. The overlay ShowMessage overloads
 * wrap content in a GenericDialogViewModel. When the content is text, they first wrap it in a
 * TextMessageViewModel whose icon GetIcon picks from which button texts were given. The window
 * Show and ShowDialog overloads fill a WindowDialogConfig and end in ShowAsync, with isModal false
 * or true. ShowAsync builds a GenericWindowDialogViewModel and shows it. Where a cancellation
 * token is given, its firing closes the dialog with Cancel.
 */
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.Core.ViewModels.Services.Dialogs;

public static class DialogServiceExtensions
{
    /// <summary>
    /// Single-button message, an OK button unless a text is given. Passing null for No and Cancel
    /// makes GetIcon choose the information icon.
    /// </summary>
    public static Task<DialogResult> ShowMessage(
        this IOverlayDialogService service,
        string title = "",
        string message = "",
        string yesText = "OK",
        CancellationToken? cancellationToken = default)
    {
        // Because message is a string, this call resolves to the string overload with noText. The
        // null No and Cancel texts reach GenericDialogViewModel as they are, and the optional
        // token is passed through.
        return service.ShowMessage(title, message, yesText, null, null, cancellationToken);
    }

    public static async Task<DialogResult> ShowMessage(
        this IOverlayDialogService service,
        string title,
        string message,
        string yesText,
        string noText,
        string? cancelText = null,
        CancellationToken? cancellationToken = default)
    {
        // The icon follows the texts: for example, yes "Save" with no "Discard" gives
        // "iconQuestion".
        var textVm = new ViewModels.Dialogs.TextMessageViewModel(message, GetIcon(yesText, noText, cancelText));
        var dialog = new ViewModels.Dialogs.GenericDialogViewModel(title, yesText, noText, cancelText, textVm);

        // If the token is already cancelled, Register runs the callback at once, so Close is
        // called before ShowDialogAsync. Otherwise the callback closes the open dialog with
        // Cancel.
        if (cancellationToken.HasValue)
        {
            cancellationToken.Value.Register(() =>
            {
                dialog.Close(ViewModels.Dialogs.DialogResult.Cancel);
            });
        }

        return await dialog.ShowDialogAsync(service);
    }

    /// <summary>
    /// Same flow as the string overload, but the content goes straight into the dialog without a
    /// TextMessageViewModel, so no icon is chosen.
    /// </summary>
    public static async Task<DialogResult> ShowMessage(
        this IOverlayDialogService service,
        string title,
        object content,
        string yesText,
        string noText,
        string? cancelText = null,
        CancellationToken? cancellationToken = default)
    {
        var dialog = new ViewModels.Dialogs.GenericDialogViewModel(title, yesText, noText, cancelText, content);

        if (cancellationToken.HasValue)
        {
            cancellationToken.Value.Register(() =>
            {
                dialog.Close(ViewModels.Dialogs.DialogResult.Cancel);
            });
        }

        return await dialog.ShowDialogAsync(service);
    }

    /// <summary>
    /// A text message, or any content, with a single OK button.
    /// </summary>
    public static Task<DialogResult> ShowMessage(
        this IOverlayDialogService service,
        string title,
        object content)
    {
        // Content is typed object, so without this test a string would bind to the object overload
        // and be shown without a text view model and icon. Non-string content gets null No and
        // Cancel texts.
        return content is string message
            ? service.ShowMessage(title, message, "OK")
            : service.ShowMessage(title, content, "OK", null!, null!);
    }

    /// <summary>
    /// Only the No and Cancel texts decide the icon; the Yes text does not affect it. For example,
    /// ("Yes", "No", null) gives "iconQuestion", and ("OK", null, "Cancel") also gives
    /// "iconQuestion".
    /// </summary>
    private static string GetIcon(string? yes, string? no, string? cancel)
    {
        return no is null && cancel is null ? "iconInformation" : "iconQuestion";
    }

    /// <summary>
    /// Non-modal window with only a title and content; the button texts keep whatever
    /// WindowDialogConfig holds by default.
    /// </summary>
    public static Task<DialogResult> Show(
        this IWindowDialogService service,
        string title,
        object content)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content
        };

        return service.ShowAsync(config, false);
    }

    /// <summary>
    /// Modal counterpart of the title-and-content Show: it passes true to ShowAsync.
    /// </summary>
    public static Task<DialogResult> ShowDialog(
        this IWindowDialogService service,
        string title,
        object content)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content
        };

        return service.ShowAsync(config, true);
    }

    /// <summary>
    /// Wraps the text with the information icon, since GetIcon receives null for both No and
    /// Cancel.
    /// </summary>
    public static Task<DialogResult> Show(
        this IWindowDialogService service,
        string title,
        string message,
        string yesText)
    {
        var content = new ViewModels.Dialogs.TextMessageViewModel(message, GetIcon(yesText, null, null));
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText
        };

        return service.ShowAsync(config, false);
    }

    public static Task<DialogResult> ShowDialog(
        this IWindowDialogService service,
        string title,
        string message,
        string yesText)
    {
        var content = new ViewModels.Dialogs.TextMessageViewModel(message, GetIcon(yesText, null, null));
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText
        };

        return service.ShowAsync(config, true);
    }

    /// <summary>
    /// Passing noText makes GetIcon return "iconQuestion" whenever noText is not null.
    /// </summary>
    public static Task<DialogResult> Show(
        this IWindowDialogService service,
        string title,
        string message,
        string yesText,
        string noText)
    {
        var content = new ViewModels.Dialogs.TextMessageViewModel(message, GetIcon(yesText, noText, null));
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText,
            NoText = noText
        };

        return service.ShowAsync(config, false);
    }

    public static Task<DialogResult> ShowDialog(
        this IWindowDialogService service,
        string title,
        string message,
        string yesText,
        string noText)
    {
        var content = new ViewModels.Dialogs.TextMessageViewModel(message, GetIcon(yesText, noText, null));
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText,
            NoText = noText
        };

        return service.ShowAsync(config, true);
    }

    public static Task<DialogResult> Show(
        this IWindowDialogService service,
        string title,
        object content,
        string yesText)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText
        };

        return service.ShowAsync(config, false);
    }

    public static Task<DialogResult> ShowDialog(
        this IWindowDialogService service,
        string title,
        object content,
        string yesText,
        string noText)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText,
            NoText = noText
        };

        return service.ShowAsync(config, true);
    }

    /// <summary>
    /// Non-modal object content with Yes and No texts; noTest fills NoText.
    /// </summary>
    public static Task<DialogResult> Show(
        this IWindowDialogService service,
        string title,
        object content,
        string yesText,
        string noTest)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText,
            NoText = noTest
        };

        return service.ShowAsync(config, false);
    }

    public static Task<DialogResult> ShowDialog(
        this IWindowDialogService service,
        string title,
        object content,
        string yesText)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText
        };

        return service.ShowAsync(config, true);
    }

    /// <summary>
    /// Sized overloads; a minimumSize left null leaves MinimumSize null in the config.
    /// </summary>
    public static Task<DialogResult> Show(
        this IWindowDialogService service,
        string title,
        object content,
        DialogSize initialSize,
        DialogSize? minimumSize = null)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            InitialSize = initialSize,
            MinimumSize = minimumSize,
        };

        return service.ShowAsync(config, false);
    }

    public static Task<DialogResult> ShowDialog(
        this IWindowDialogService service,
        string title,
        object content,
        DialogSize initialSize,
        DialogSize? minimumSize = null)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            InitialSize = initialSize,
            MinimumSize = minimumSize,
        };

        return service.ShowAsync(config, true);
    }

    public static Task<DialogResult> Show(
        this IWindowDialogService service,
        string title,
        object content,
        string yesText,
        string noText,
        DialogSize initialSize,
        DialogSize? minimumSize = null)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText,
            NoText = noText,
            InitialSize = initialSize,
            MinimumSize = minimumSize,
        };

        return service.ShowAsync(config, false);
    }

    public static Task<DialogResult> ShowDialog(
        this IWindowDialogService service,
        string title,
        object content,
        string yesText,
        string noText,
        DialogSize initialSize,
        DialogSize? minimumSize = null)
    {
        var config = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText,
            NoText = noText,
            InitialSize = initialSize,
            MinimumSize = minimumSize,
        };

        return service.ShowAsync(config, true);
    }

    /// <summary>
    /// Takes a full config, so CancelText, CanMaximize and the token come from it. The window
    /// itself is shown through ShowAsync with isModal false.
    /// </summary>
    public static Task<DialogResult> Show(
        this IWindowDialogService service,
        WindowDialogConfig config)
    {
        var dialog = new ViewModels.Dialogs.GenericWindowDialogViewModel(
            config.Title,
            config.YesText,
            config.NoText,
            config.CancelText,
            config.Content)
        {
            CanMaximise = config.CanMaximize,
        };


        if (config.CancellationToken.HasValue)
        {
            config.CancellationToken.Value.Register(() =>
            {
                dialog.Close(ViewModels.Dialogs.DialogResult.Cancel);
            });
        }

        return service.ShowAsync(config, false);
    }

    /// <summary>
    /// Modal counterpart of Show(config); the returned task comes from ShowAsync with isModal true.
    /// </summary>
    public static Task<DialogResult> ShowDialog(
        this IWindowDialogService service,
        WindowDialogConfig config)
    {
        var dialog = new ViewModels.Dialogs.GenericWindowDialogViewModel(
            config.Title,
            config.YesText,
            config.NoText,
            config.CancelText,
            config.Content)
        {
            CanMaximise = config.CanMaximize,
        };

        if (config.CancellationToken.HasValue)
        {
            config.CancellationToken.Value.Register(() =>
            {
                dialog.Close(ViewModels.Dialogs.DialogResult.Cancel);
            });
        }

        return service.ShowAsync(config, true);
    }

    /// <summary>
    /// Does not go through WindowDialogConfig or ShowAsync: the work content is wrapped by the
    /// two-argument GenericWindowDialogViewModel constructor and always shown modally, with no
    /// cancellation token.
    /// </summary>
    public static Task<DialogResult> ShowDoWorkDialog(
        this IWindowDialogService service,
        string title,
        IDoWorkDialogContent content,
        DialogSize? initialWindowSize,
        DialogSize? minimumWindowSize = null)
    {
        var wrapper = new ViewModels.Dialogs.GenericWindowDialogViewModel(title, content);
        return wrapper.ShowDialogAsync(service, initialWindowSize, minimumWindowSize);
    }

    /// <summary>
    /// Every config-based Show and ShowDialog overload ends here. CanMaximize is copied into
    /// CanMaximise, and the initial, minimum and maximum initial sizes plus CanResize are passed on
    /// to the show call.
    /// </summary>
    public static Task<DialogResult> ShowAsync(
        this IWindowDialogService service,
        WindowDialogConfig config,
        bool isModal)
    {
        var dialog = new ViewModels.Dialogs.GenericWindowDialogViewModel(
            config.Title,
            config.YesText,
            config.NoText,
            config.CancelText,
            config.Content)
        {
            CanMaximise = config.CanMaximize,
        };

        // The token is registered before the window opens, so cancelling while the dialog is shown
        // closes it with Cancel.
        if (config.CancellationToken.HasValue)
        {
            config.CancellationToken.Value.Register(() =>
            {
                dialog.Close(ViewModels.Dialogs.DialogResult.Cancel);
            });
        }

        if (isModal)
        {
            return dialog.ShowDialogAsync(service, config.InitialSize, config.MinimumSize, config.MaximumInitialSize, config.CanResize);
        }

        return dialog.ShowAsync(service, config.InitialSize, config.MinimumSize, config.MaximumInitialSize, config.CanResize);
    }
}
