/*
 * SmartTWAP close settings: Timespan starts at 150 and Deviation at 0.01.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.Settings;

public partial class ClosePositionWithSmartTWAPViewModel : ClosePositionWithAlgoViewModelBase
{
    [ObservableProperty] private int _timespan = 150;
    [ObservableProperty] private decimal _deviation = 0.01m;
}
