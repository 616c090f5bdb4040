/*
 * Full document view of the exposures grid, titled "Exposures". It shows the metadata's default
 * visible columns, sorted by percentage of effective exposure in descending order.
 */
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.Private;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

public class ExposuresDocumentViewModel : DocumentViewModel<ExposuresGridViewModel>
{
    public ExposuresDocumentViewModel(ExposuresGridViewModel content)
        : base(content, "Exposures", "iconExposures")
    {
    }

    protected override async Task OnInitialized()
    {
        Content.DataGrid
            .WithColumns(
                SWExposureGridMetadata.Columns.All,
                SWExposureGridMetadata.Columns.Visible
            )
            .WithSort((SWExposureGridMetadata.Columns.Perc_EE, global::System.ComponentModel.ListSortDirection.Descending));

        // The column and sort settings are applied before base initialization.
        await base.OnInitialized();
    }
}
