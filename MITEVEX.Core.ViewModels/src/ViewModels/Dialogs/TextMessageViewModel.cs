namespace MITEVEX.Core.ViewModels.ViewModels.Dialogs;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// A view model to display text message to the user.
/// </summary>
public partial class TextMessageViewModel : ViewModelBase
{
    /// <summary>
    /// Gets or sets the text message to be displayed.
    /// </summary>
    [ObservableProperty]
    public partial string TextMessage { get; set; }

    /// <summary>
    /// Gets the icon.
    /// </summary>
    public string IconResourceName { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TextMessageViewModel"/> class.
    /// </summary>
    /// <param name="message">The text content to be displayed in the text box.</param>
    /// <param name="iconKey">The icon key</param>
    public TextMessageViewModel(string message, string? iconKey)
    {
        TextMessage = message;
        // A null key falls back to the "iconInfo" resource.
        IconResourceName = iconKey ?? "iconInfo";
    }
}
