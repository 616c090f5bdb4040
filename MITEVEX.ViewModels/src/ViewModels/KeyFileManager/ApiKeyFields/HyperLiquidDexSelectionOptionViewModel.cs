/*
 * Holds one row of the dex picker: a fixed display name and an observable IsSelected flag that the
 * picker reads when collecting choices.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields
{
    public partial class HyperLiquidDexSelectionOptionViewModel : ViewModelBase
    {
        [ObservableProperty] public partial bool IsSelected { get; set; }
        public string Name { get; } = string.Empty;

        public HyperLiquidDexSelectionOptionViewModel(string dexName, bool isSelected)
        {
            Name = dexName;
            IsSelected = isSelected;
        }
    }
}
