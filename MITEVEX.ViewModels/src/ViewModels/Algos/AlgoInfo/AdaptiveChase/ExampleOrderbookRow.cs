/*
 * Holds one row of an example order book for display: its value, whether an annotation is shown,
 * and its width, each raising change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase;

public partial class ExampleOrderbookRow : ViewModelBase
{
	[ObservableProperty] public partial decimal Value { get; set; }
	[ObservableProperty] public partial bool ShowAnnotation { get; set; }
	[ObservableProperty] public partial double Width { get; set; }
}
