/*
 * Holds the share of a position to close as an integer percent, defaulting to 100, along with its
 * fraction form.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Positions;

public partial class PercentageOfPositionToCloseViewModel : ViewModelBase
{
    [ObservableProperty]
    private int percentageOfPositionToClose = 100; // Default to 100%

    /// <summary>
    /// The M suffix keeps decimal division, so 50 gives 0.5 and 33 gives 0.33.
    /// </summary>
    public decimal PercentageOfPositionToCloseAsDecimal => PercentageOfPositionToClose / 100.0M;

    [RelayCommand]
    public void PercentageToCloseChanged(int percentage)
    {
        PercentageOfPositionToClose = percentage;
    }
}
