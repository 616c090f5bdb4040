/*
 * Header for the algo details table that adds three switches, all on by default: hiding archived
 * algos, showing the delete-archived button and showing the hide-archived checkbox.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.Algos.TableHeader
{
    public partial class AlgoDetailsTableHeaderViewModel : AlgoTableHeaderViewModelBase
    {
        [ObservableProperty] public partial bool HideArchived { get; set; } = true;
        [ObservableProperty] public partial bool ShowDeleteArchivedButton { get; set; } = true;
        [ObservableProperty] public partial bool ShowHideArchivedCheckBox { get; set; } = true;
        
        public AlgoDetailsTableHeaderViewModel(AlgoGridViewModel algoDetails) : base(algoDetails)
        {
            
        }
    }
}
