/*
 * Holds one tag and its selection flag as generated properties that raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public partial class ApiKeyTagViewModel(string tag, bool selected) : ObservableObject
{
    [ObservableProperty] private string _tag = tag;
    [ObservableProperty] private bool _selected = selected;
}
