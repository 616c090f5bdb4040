/*
 * A heading row in a settings list that cannot be edited. It carries only a display name, has no
 * description or value, ignores writes to Value, never reports validation errors and is shown with
 * SectionHeaderView.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

/// <summary>
/// Section title inside a settings category stack.
/// </summary>
public sealed class SectionHeaderViewModel : ObservableObject, ISettingViewModel
{
    public SectionHeaderViewModel(string displayName)
    {
        DisplayName = displayName;
    }

    public string DisplayName { get; }

    public string? Description => null;

    public object? Value
    {
        get => null;
        set { }
    }

    public bool HasValidationErrors => false;

    public Type GetViewType() => typeof(SectionHeaderView);
}
