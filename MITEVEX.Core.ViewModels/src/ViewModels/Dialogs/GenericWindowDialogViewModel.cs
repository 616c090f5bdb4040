namespace MITEVEX.Core.ViewModels.ViewModels.Dialogs;

using Services.Dialogs;

/// <summary>
/// A view model for a generic dialog.
/// </summary>
public class GenericWindowDialogViewModel : GenericDialogViewModel
{
    /// <summary>
    /// Whether the window can be maximised.
    /// </summary>
    public bool CanMaximise { get; init; }

    /// <summary>
    /// Creates a new instance of the <see cref="GenericWindowDialogViewModel"/> class.
    /// </summary>
    /// <param name="title">The title of the dialog.</param>
    /// <param name="doWorkDialogContent">The contents of the dialog</param>
    [Obsolete("This is not intended for public use. Use DialogExtensions instead.")]
    public GenericWindowDialogViewModel(string title, IDoWorkDialogContent doWorkDialogContent) : base(title, doWorkDialogContent)
    {
    }

    /// <summary>
    /// Creates a new instance of the <see cref="GenericWindowDialogViewModel"/> class.
    /// </summary>
    /// <param name="title">The title of the dialog.</param>
    /// <param name="yesText">The text of the 'yes' button.</param>
    /// <param name="noText">The text of the 'no' button.</param>
    /// <param name="cancelText">The text of the 'cancel' button.</param>
    /// <param name="content">The content of the dialog.</param>
    [Obsolete("This is not intended for public use. Use DialogExtensions instead.")]
    public GenericWindowDialogViewModel(string title, string yesText, string noText, string cancelText, object content) : base(title, yesText, noText, cancelText, content)
    {
    }
}
