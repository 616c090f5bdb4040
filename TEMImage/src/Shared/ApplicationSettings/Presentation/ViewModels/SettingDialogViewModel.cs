/*
 * Backs a dialog that edits a detached copy of one setting. On Apply, the detached value is
 * assigned to the persisted setting. Validation changes from the setting view model update
 * HasErrors and re-query ApplyCommand, which stays disabled while errors exist.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

public partial class SettingDialogViewModel : ObservableObject
{

    [ObservableProperty]
    private ISettingViewModel _settings;
    [ObservableProperty]
    private string _dialogTitle;
    private ISetting _jsonSetting;
    private ISetting _detachedSettings;

    public bool HasErrors => Settings.HasValidationErrors;

    public SettingDialogViewModel(string dialogTitle,ISettingViewModel settings, ISetting jsonSetting, ISetting detachedSettings)
    {
        // Both settings must share a type because Apply assigns one's value straight to the other.
        if (jsonSetting.GetSettingType() != detachedSettings.GetSettingType())
            throw new ArgumentException("Settings must be of the same type");

        _settings = settings;
        _dialogTitle = dialogTitle;
        _jsonSetting = jsonSetting;
        _detachedSettings = detachedSettings;
        // Without this subscription, ApplyCommand would not be told when errors appear or clear.
        _settings.PropertyChanged += OnSettingsPropertyChanged;
        ApplyCommand = new RelayCommand(ApplySettings, CanApply);
    }

    public IRelayCommand ApplyCommand { get; }

    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ISettingViewModel.HasValidationErrors))
        {
            OnPropertyChanged(nameof(HasErrors));
            ApplyCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanApply()
    {
        return !HasErrors;
    }

    private void ApplySettings()
    {
        _jsonSetting.Value = _detachedSettings.Value;
    }
}
