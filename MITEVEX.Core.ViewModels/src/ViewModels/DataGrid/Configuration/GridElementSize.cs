/*
 * Three size steps, from small to large, for data grid elements.
 */
namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Configuration;

public enum GridElementSize
{
    Small,
    Medium,
    Large
}
