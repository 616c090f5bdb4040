/*
 * Header view model that exposes a dust-hiding toggle to the view above an exposures table.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.ViewModels.DataGrid;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

public class ExposuresTableHeaderViewModel : ViewModelBase
{
    public ExposuresTableHeaderViewModel(HideDustObservableObject<SWExposureDTO> filter)
    {
        HideDustFilter = filter;
    }
    public HideDustObservableObject<SWExposureDTO> HideDustFilter { get; }
}
