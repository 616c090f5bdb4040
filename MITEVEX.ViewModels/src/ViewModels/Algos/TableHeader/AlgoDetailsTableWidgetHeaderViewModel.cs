/*
 * Widget header that wraps an algo details header with both archive controls turned off, next to a
 * DMA filter widget; both children are built once in the constructor and exposed read-only.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.DMA;

namespace MITEVEX.ViewModels.ViewModels.Algos.TableHeader
{
    public partial class AlgoDetailsTableWidgetHeaderViewModel : ViewModelBase
    {
        [ObservableProperty] public partial AlgoDetailsTableHeaderViewModel Header { get; private set; }
        [ObservableProperty] public partial FilterDMAWidgetViewModel ShowAll { get; private set; }

        public AlgoDetailsTableWidgetHeaderViewModel(AlgoGridViewModel algoDetails)
        {
            // The object initializer overrides the true defaults right after the header is
            // constructed.
            Header = new AlgoDetailsTableHeaderViewModel(algoDetails) 
            { ShowDeleteArchivedButton = false ,ShowHideArchivedCheckBox = false};
            ShowAll = new FilterDMAWidgetViewModel { };
        }
    }
}
