/*
 * View model for one feedback entry: fixed details set in the constructor, plus observable read,
 * expanded and selected flags and an elapsed-time value for the UI. The methods change these flags
 * together, and an item becomes read when it loses selection or tab focus, or is collapsed while
 * expanded. Nothing here clears IsRead.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Logging;
using MITEVEX.Models.UIModels;
using MITEVEX.WebService.Models;

using System;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.Feedback;

public partial class FeedbackItemViewModel : ViewModelBase
{
    public FeedbackItemViewModel(FeedbackKind kind, LoggerLevel severity, ExchangeName exchangeName, string header,
                                 string description, DateTime time, ICommand detailsCommand)
    {
        this.Kind = kind;
        this.Severity = severity;
        this.ExchangeName = exchangeName;
        this.Header = header;
        this.Description = description;
        this.Time = time;
        this.DetailsCommand = detailsCommand;
    }

    #region Public Properties

    public FeedbackKind Kind { get; init; }

    public LoggerLevel Severity { get; init; }

    public ExchangeName ExchangeName { get; init; }

    public string Header { get; init; }

    public string Description { get; init; }

    public DateTime Time { get; init; }

    public ICommand DetailsCommand { get; init; }

    #endregion

    #region Observable Properties

    /// <summary>
    /// Stays at its default until UpdateTimeSpan is called, which measures the local time elapsed
    /// since Time.
    /// </summary>
    [ObservableProperty]
    public partial TimeSpan TimeSpan { get; private set; }

    public void UpdateTimeSpan() => TimeSpan = DateTime.Now - Time;

    [ObservableProperty]
    bool _isRead;

    [ObservableProperty]
    bool _isExpanded;

    [ObservableProperty]
    bool _isSelected;

    #endregion

    #region Public Methods

    public void ToggleExpansion()
    {
        // Expanding is always allowed, but collapsing happens only while selected: an expanded,
        // unselected item stays expanded.
        if (!IsExpanded || IsSelected)
            IsExpanded = !IsExpanded;
    }

    public void MarkAsDeselected()
    {
        // Only a selected item is marked read here. An item already read stays read because of the
        // OR.
        IsRead |= IsSelected;
        IsSelected = false;
    }

    public void TabFocusLost() => IsRead |= IsSelected;

    public void CollapseAll()
    {
        // An item counts as read only if it was expanded when collapsed.
        IsRead |= IsExpanded;
        IsExpanded = false;
    }

    #endregion
}
