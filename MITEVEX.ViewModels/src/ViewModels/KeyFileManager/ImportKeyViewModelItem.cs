/*
 * Wraps one ApiKeyDTO as a selectable import-grid row, exposing exchange and site as strings plus
 * an observable Exists flag that the import view model sets and later refreshes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public partial class ImportKeyViewModelItem: ObservableObject
{
    /// <summary>
    /// Generates the observable Import property, which the constructor always starts as false.
    /// </summary>
    [ObservableProperty] 
    private bool _import;
    /// <summary>
    /// Designer
    /// </summary>
    [Obsolete("This should only be used for the designer.")]
    public ImportKeyViewModelItem()
        :this(new ApiKeyDTO(), false)
    {
    }

    public ImportKeyViewModelItem(ApiKeyDTO keyDTO, bool exists)
    {
        Import = false;
        KeyDTO = keyDTO;
        Exists = exists;
    }

    public ApiKeyDTO KeyDTO { get; init; }
    public string ExchangeNameStr => KeyDTO.ExchangeName.ToString();
    public string SiteStr => KeyDTO.Site.ToString();
    [ObservableProperty] private bool _exists;
}
