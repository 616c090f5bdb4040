/*
 * Holds the progress dialog's fixed title and its observable status line, which can be updated
 * while a division-family write runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TEMImage.Features.LineIntervals.Presentation.ViewModels;

public sealed partial class LineDivisionProgressViewModel : ObservableObject
{
    [ObservableProperty]
    private string _statusText;

    public string TitleText { get; }

    public LineDivisionProgressViewModel(string titleText, string statusText)
    {
        TitleText = titleText;
        _statusText = statusText;
    }
}
