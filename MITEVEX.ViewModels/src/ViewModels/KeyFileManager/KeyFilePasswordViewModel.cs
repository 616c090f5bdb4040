/*
 * Holds a key-file password entry and checks it through the key file manager. A failed check sets
 * PasswordTestFailed after a 300 ms delay. Typing clears the flag again once input has been quiet
 * for that same delay. An attempt counter lets a newer check, or Reset, cancel a pending failure
 * flag.
 */
using System.ComponentModel.DataAnnotations;
using MITEVEX.Models.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public partial class KeyFilePasswordViewModel : ViewModelBase
{
    private readonly IKeyFileManager _keyFileManager;
    private readonly TimeSpan _keyDownTimeDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Incremented by each ValidateFile and by Reset; a delayed failure is shown only if no later
    /// increment happened.
    /// </summary>
    private int _validationAttempt;

    [ObservableProperty]
    public partial string EnteredPassword { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool PasswordTestFailed { get; set; }

    [ObservableProperty]
    public partial bool IsOverlay { get; set; }

    public KeyFilePasswordViewModel(IKeyFileManager keyFileManager, bool isOverlay)
    {
        IsOverlay = isOverlay;
        _keyFileManager = keyFileManager;

        this.WhenAnyValue(x => x.EnteredPassword)
            .Throttle(_keyDownTimeDelay)
            .Do(_ =>
            {
                PasswordTestFailed = false;
            }).Subscribe();
    }

    [RelayCommand]
    private async Task ValidateFile()
    {
        // If the user validates twice within 300 ms, the first call captures 1 and the counter
        // becomes 2, so only the second call can set the failure flag.
        var validationAttempt = ++_validationAttempt;

        PasswordTestFailed = false;
        // The outcome is read back from Validated rather than taken from a return value.
        _keyFileManager.ValidatePassword(EnteredPassword);

        if (!_keyFileManager.Validated)
        {
            await Task.Delay(_keyDownTimeDelay);

            if (validationAttempt == _validationAttempt)
            {
                PasswordTestFailed = true;
            }
        }
    }

    public void Reset()
    {
        _validationAttempt++;
        EnteredPassword = string.Empty;
        PasswordTestFailed = false;
    }
}
