/*
 * Dialog model for editing one line of text against a character limit. Each text change refreshes
 * the remaining count, its label and the near-limit and at-limit flags. The dialog may proceed
 * only with non-blank text unless blanks are allowed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;

namespace MITEVEX.Core.ViewModels.ViewModels.Common;

public partial class TextInputViewModel : ViewModelBase, ICanProceedDialog
{
    private readonly bool _allowBlank;

    public TextInputViewModel(string defaultText, string watermark, int maxCharacters, bool allowBlank = false)
    {
        MaxCharacters = maxCharacters;
        // `MaxCharacters` is assigned first so that the change handler this triggers computes
        // `Remaining` against the given limit.
        Text = defaultText;
        Watermark = watermark;
        _allowBlank = allowBlank;
    }

    public bool CanProceed => _allowBlank || !string.IsNullOrWhiteSpace(Text);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanProceed))]
    public partial string? Text { get; set; }

    /// <summary>
    /// This can go negative when the text is longer than the limit, for example -2 for 7 characters
    /// against a limit of 5.
    /// </summary>
    public int Remaining => MaxCharacters - (Text?.Length ?? 0);

    /// <summary>
    /// True when ≤ 10 characters remain.
    /// </summary>
    public bool IsNearLimit => Remaining <= 10;

    /// <summary>
    /// True when the character limit has been reached (0 remaining).
    /// </summary>
    public bool IsAtLimit => Remaining <= 0;

    partial void OnTextChanged(string? value)
    {
        // The label is only set when the text changes, so it stays empty if the default text
        // equals the starting null value.
        RemainingCharacters = $"Characters Remaining: {Remaining}";
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(IsNearLimit));
        OnPropertyChanged(nameof(IsAtLimit));
    }

    [ObservableProperty]
    public partial string? Watermark { get; set; }

    [ObservableProperty]
    public partial string RemainingCharacters { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial int MaxCharacters { get; private set; }
}
