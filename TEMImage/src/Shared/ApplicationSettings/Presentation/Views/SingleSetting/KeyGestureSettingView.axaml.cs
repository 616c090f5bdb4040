/*
 * Lets the user set a keyboard shortcut by pressing it on a single button. Clicking the button
 * starts recording. The next non-modifier key, together with any held modifiers, is formatted and
 * written to the bound view model's Value. Escape or losing focus cancels. The _recording flag
 * decides whether the button shows the recording prompt or the current value, and each change to
 * it is followed by UpdateDisplay.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;
using TEMImage.Shared.UI.Shortcuts;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

public partial class KeyGestureSettingView : BaseSettingView
{
    private readonly Button _recorder;

    private bool _recording;

    public KeyGestureSettingView()
    {
        InitializeComponent();

        _recorder          =  this.FindControl<Button>("RecorderButton")!;
        _recorder.Click    += OnRecordClick;
        // Tunnel routing runs this handler ahead of bubbling handlers for the same key press.
        _recorder.AddHandler(InputElement.KeyDownEvent, OnRecorderKeyDown, RoutingStrategies.Tunnel);
        _recorder.LostFocus += (_, _) => StopRecording();

        // Re-render when the bound view model is swapped, so the label reflects its Value.
        DataContextChanged += (_, _) => UpdateDisplay();

        UpdateDisplay();
    }

    private void OnRecordClick(object? sender, RoutedEventArgs e)
    {
        _recording = true;
        UpdateDisplay();
    }

    private void OnRecorderKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_recording)
        {
            return;
        }

        // A lone modifier is swallowed and recording continues, so pressing Ctrl and then S
        // records both together.
        if (IsModifierKey(e.Key))
        {
            e.Handled = true;

            return;
        }

        // Escape cancels without writing anything, so Escape itself can never be recorded as a
        // shortcut.
        if (e.Key == Key.Escape)
        {
            StopRecording();
            e.Handled = true;

            return;
        }

        // A non-modifier key was pressed: together with the held modifiers it is the captured gesture.
        if (DataContext is ISettingViewModel viewModel)
        {
            viewModel.Value = KeyboardShortcutHandler.FormatGesture(e.Key, e.KeyModifiers);
        }

        _recording = false;
        UpdateDisplay();
        e.Handled  = true;
    }

    private void StopRecording()
    {
        // Guard makes focus loss outside recording mode a no-op.
        if (!_recording)
        {
            return;
        }

        _recording = false;
        UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        if (_recording)
        {
            _recorder.Content = (DataContext as KeyGestureSettingViewModel)?.RecordingPrompt ?? string.Empty;

            return;
        }

        // A Value that is not a string shows as an empty label.
        _recorder.Content = (DataContext as ISettingViewModel)?.Value as string ?? string.Empty;
    }

    private static bool IsModifierKey(Key key) =>
        key is Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin;
}
