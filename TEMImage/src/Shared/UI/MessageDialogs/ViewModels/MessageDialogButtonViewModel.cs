/*
 * View model for one dialog button: its label, the result value it stands for, an observable
 * enabled flag, and danger and primary flags for styling. In the single-argument constructor the
 * label comes from localized resources, and it covers only Ok, Cancel, Yes, No and Close.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Lang;

namespace TEMImage.Shared.UI.MessageDialogs.ViewModels; 

public partial class MessageDialogButtonViewModel : ObservableObject {
    private readonly bool? _isPrimaryOverride = null;
    private readonly bool _isDanger = false;

    [ObservableProperty] private bool _isEnabled = true;

    public MessageDialogButtonViewModel(string text, DialogButtonEnum button, bool? isPrimary = null, bool isDanger = false) {
        Text = text;
        ButtonValue = button;
        _isPrimaryOverride = isPrimary;
        _isDanger = isDanger;
    }

    public MessageDialogButtonViewModel(DialogButtonEnum button) {
        ButtonValue = button;
        Text = ButtonValue switch {
            DialogButtonEnum.Ok => Resources.Button_OK,
            DialogButtonEnum.Cancel => Resources.Button_Cancel,
            DialogButtonEnum.Yes => Resources.Button_Yes,
            DialogButtonEnum.No => Resources.Button_No,
            DialogButtonEnum.Close => Resources.Button_Close,
            _ => throw new ArgumentException("No text value defined for dialog button", nameof(button))
        };
    }

    public string Text { get; private set; }
    public DialogButtonEnum ButtonValue { get; set; }

    public bool IsDanger => _isDanger;
    /// <summary>
    /// A danger button is never primary. Otherwise an explicit isPrimary wins, and without one only
    /// Ok and Yes count. For example, Cancel with isPrimary true is primary, and Yes with isPrimary
    /// false is not.
    /// </summary>
    public bool IsPrimary => !IsDanger && (_isPrimaryOverride ?? ButtonValue is DialogButtonEnum.Ok or DialogButtonEnum.Yes);
}
