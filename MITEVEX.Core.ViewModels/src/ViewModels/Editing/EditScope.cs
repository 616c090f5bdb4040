/*
 * Holds an observable on/off flag that starts active by default and raises an IsActive change
 * notification only when SetActive actually changes the value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.Core.ViewModels.ViewModels.Editing;

public sealed class EditScope(bool isActive = true) : ObservableObject
{
    private bool _isActive = isActive;

    public bool IsActive => _isActive;

    public void SetActive(bool value)
    {
        SetProperty(ref _isActive, value, nameof(IsActive));
    }
}
