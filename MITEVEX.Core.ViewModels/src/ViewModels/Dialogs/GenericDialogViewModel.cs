namespace MITEVEX.Core.ViewModels.ViewModels.Dialogs;

using Services.Dialogs;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;

/// <summary>
/// A view model for a generic dialog.
/// </summary>
public partial class GenericDialogViewModel : DialogViewModelBase<DialogResult>
{
    /// <summary>
    /// The title of the dialog.
    /// </summary>
    [ObservableProperty]
    public partial string Title { get; set; }

    /// <summary>
    /// The 'yes' button text of the dialog.
    /// </summary>
    [ObservableProperty]
    public partial string YesText { get; private set; }

    /// <summary>
    /// The 'no' button text of the dialog.
    /// </summary>
    [ObservableProperty]
    public partial string NoText { get; private set; }

    /// <summary>
    /// The 'cancel' button text of the dialog.
    /// </summary>
    [ObservableProperty]
    public partial string CancelText { get; private set; }

    /// <summary>
    /// The content of the dialog.
    /// </summary>
    public object Content { get; init; }

    /// <summary>
    /// Whether the content is a text.
    /// </summary>
    public bool ContentIsText { get; init; }

    /// <summary>
    /// Creates a new instance of the <see cref="GenericDialogViewModel"/> class.
    /// </summary>
    [Obsolete("This is intended for testing purposes only", true)]
    public GenericDialogViewModel() : this("Title Demo", "Yes Button", "No Button", "Cancel Button", "Some demo text to show during designing")
    {
    }

    /// <summary>
    /// Backs the Yes command's CanExecute. It starts true so content that does not implement
    /// ICanProceedDialog never disables Yes.
    /// </summary>
    private bool _canProceed { get; set; } = true;


    /// <summary>
    /// Creates a new instance of the <see cref="GenericDialogViewModel"/> class.
    /// </summary>
    /// <param name="title">The title of the dialog.</param>
    /// <param name="yesText">The text of the 'yes' button.</param>
    /// <param name="noText">The text of the 'no' button.</param>
    /// <param name="cancelText">The text of the 'cancel' button.</param>
    /// <param name="content">The content of the dialog.</param>
    [Obsolete("This is not intended for public use. Use DialogExtensions instead.")]
    public GenericDialogViewModel(string title, string yesText, string noText, string cancelText, object content)
    {
        Title = title;
        YesText = yesText;
        NoText = noText;
        CancelText = cancelText;

        Content = content;
        // True only for string content, which the view can show as plain text.
        ContentIsText = Content is string;

        if (content is ICanProceedDialog proceedDialog)
        {
            proceedDialog.PropertyChanged += ContentViewModel_PropertyChanged;
            // Runs the handler once so the Yes button reflects the content's current CanProceed
            // before any change is raised.
            ContentViewModel_PropertyChanged(null, new PropertyChangedEventArgs(nameof(ICanProceedDialog.CanProceed)));
        }
    }

    /// <summary>
    /// Creates a new instance of the <see cref="GenericDialogViewModel"/> class.
    /// </summary>
    /// <param name="title">The title of the dialog.</param>
    /// <param name="doWorkDialogContent">The contents of the dialog</param>
    [Obsolete("This is not intended for public use. Use DialogExtensions instead.")]
    public GenericDialogViewModel(string title, IDoWorkDialogContent doWorkDialogContent)
    {
        Title = title;
        YesText = doWorkDialogContent.YesText;
        NoText = doWorkDialogContent.NoText;
        CancelText = doWorkDialogContent.CancelText;

        Content = doWorkDialogContent;
        // A string cannot implement IDoWorkDialogContent, so this is always false here.
        ContentIsText = Content is string;
        // The subscription is made whatever the content type; the seeding call below only changes
        // _canProceed if the content also implements ICanProceedDialog.
        doWorkDialogContent.PropertyChanged += ContentViewModel_PropertyChanged;
        ContentViewModel_PropertyChanged(null, new PropertyChangedEventArgs(nameof(ICanProceedDialog.CanProceed)));
    }

    private void ContentViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ICanProceedDialog.CanProceed))
        {
            if (Content is ICanProceedDialog proceedDialog)
            {
                _canProceed = proceedDialog.CanProceed;
                // Without this the bound button keeps its old enabled state after CanProceed
                // changes.
                YesCommand.NotifyCanExecuteChanged();
            }
        }

        // Keeps the button captions in step with content that changes them while the dialog is
        // open.
        if (Content is IDoWorkDialogContent dialogContent)
        {
            switch (e.PropertyName)
            {
                case nameof(dialogContent.YesText):
                    YesText = dialogContent.YesText;
                    break;
                case nameof(dialogContent.NoText):
                    NoText = dialogContent.NoText;
                    break;
                case nameof(dialogContent.CancelText):
                    CancelText = dialogContent.CancelText;
                    break;
            }
        }
    }

    /// <summary>
    /// The 'yes' command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(_canProceed))]
    private async Task Yes()
    {
        try
        {
            if (Content is IDoWorkDialogContent dialogContent)
            {
                var result = await dialogContent.DoYesWork();
                // DialogResult.None means the work asks for the dialog to stay open, for example
                // after failed validation.
                if (result != DialogResult.None)
                {
                    Close(result);
                }
            }
            else
            {
                Close(DialogResult.Yes);
            }
        }
        catch (Exception exc)
        {
            // A failure leaves the dialog open and is only logged; nothing is logged when Logger
            // is null.
            Logger?.LogError(exc, "Exception caught in GenericDialogViewModel DoYesWork");
        }
    }

    /// <summary>
    /// The 'no' command.
    /// </summary>
    [RelayCommand]
    private async Task No()
    {
        try
        {
            if (Content is IDoWorkDialogContent dialogContent)
            {
                // Same rule as Yes: None keeps the dialog open.
                var result = await dialogContent.DoNoWork();
                if (result != DialogResult.None)
                {
                    Close(result);
                }
            }
            else
            {
                Close(DialogResult.No);
            }
        }
        catch (Exception exc)
        {
            Logger?.LogError(exc, "Exception caught in GenericDialogViewModel DoNoWork");
        }
    }

    /// <summary>
    /// The 'cancel' command.
    /// </summary>
    [RelayCommand]
    private async Task Cancel()
    {
        try
        {
            if (Content is IDoWorkDialogContent dialogContent)
            {
                // Same rule as Yes: None keeps the dialog open.
                var result = await dialogContent.DoCancelWork();
                if (result != DialogResult.None)
                {
                    Close(result);
                }
            }
            else
            {
                Close(DialogResult.Cancel);
            }
        }
        catch (Exception exc)
        {
            Logger?.LogError(exc, "Exception caught in GenericDialogViewModel DoCancelWork");
        }
    }
}
