/*
 * Represents one profile entry. Its commands turn user actions into events on the injected event
 * system, each carrying the profile id and current name. Rename is the exception: it only raises
 * the local RenameRequested event for a subscriber to handle. Checking or unchecking raises a
 * map-visibility event through the generated OnIsCheckedChanged hook. SetCheckedSilently changes
 * the check state without raising that event.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Shared.Events.Events.ProfilePlot;
using TEMImage.Shared.Events.Interfaces;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public sealed partial class ProfileNodeViewModel : ObservableObject
{
    private readonly IEventSystem _eventSystem;
    /// <summary>
    /// Set to true only inside SetCheckedSilently and cleared in a finally block, so an exception
    /// in change handlers cannot leave events muted.
    /// </summary>
    private bool _suppressEvents;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private bool _isChecked;

    public long ProfileId { get; }
    public long InversionRunId { get; }
    public IRelayCommand ShowProfileModelPlotCommand { get; }
    public IRelayCommand ZoomToProfileCommand { get; }
    public IRelayCommand ChooseProfileLineColorCommand { get; }
    public IRelayCommand DeleteProfileCommand { get; }
    public IRelayCommand<object> RenameProfileCommand { get; }

    public event Action<ProfileNodeViewModel>? RenameRequested;

    public ProfileNodeViewModel(long profileId, string name, long inversionRunId, IEventSystem eventSystem)
    {
        ProfileId = profileId;
        Name = name;
        InversionRunId = inversionRunId;
        _eventSystem = eventSystem;

        ShowProfileModelPlotCommand = new RelayCommand(ShowProfileModelPlot);
        ZoomToProfileCommand = new RelayCommand(ZoomToProfile);
        ChooseProfileLineColorCommand = new RelayCommand(RequestProfileLineColorChange);
        DeleteProfileCommand = new RelayCommand(RequestDeleteProfile);
        // The command parameter is ignored. With no subscriber on RenameRequested, nothing
        // happens.
        RenameProfileCommand = new RelayCommand<object>(_ => RequestRenameProfile());
    }

    public void SetCheckedSilently(bool value)
    {
        _suppressEvents = true;
        try
        {
            IsChecked = value;
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    private void ShowProfileModelPlot()
    {
        _eventSystem.Raise(new ProfileOpenRequestedEvent(ProfileId, Name));
    }

    private void ZoomToProfile()
    {
        // Checking first raises a visibility event with last argument false through
        // OnIsCheckedChanged. The event below then follows with last argument true, so an
        // unchecked profile gets two events and a checked one gets one.
        if (!IsChecked)
        {
            IsChecked = true;
        }

        _eventSystem.Raise(new ProfileMapVisibilityChangedEvent(
            ProfileId,
            Name,
            true,
            true));
    }

    private void RequestProfileLineColorChange()
    {
        _eventSystem.Raise(new ProfileLineColorChangeRequestedEvent(
            ProfileId,
            Name));
    }

    private void RequestDeleteProfile()
    {
        _eventSystem.Raise(new ProfileDeleteRequestedEvent(ProfileId, Name));
    }

    private void RequestRenameProfile()
    {
        RenameRequested?.Invoke(this);
    }

    /// <summary>
    /// The toolkit calls this only when the value actually changes, so assigning the current value
    /// raises nothing.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        if (_suppressEvents)
        {
            return;
        }

        _eventSystem.Raise(new ProfileMapVisibilityChangedEvent(
            ProfileId,
            Name,
            value,
            false));
    }
}
