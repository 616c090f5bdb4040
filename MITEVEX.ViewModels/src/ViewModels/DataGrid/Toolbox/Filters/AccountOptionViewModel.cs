/*
 * Holds one account's fixed id, name and exchange for a filter list. Its IsChecked property is
 * source-generated and raises change notifications, which the accounts filter subscribes to in
 * order to track selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
public partial class AccountOptionViewModel : ViewModelBase
{
    public AccountOptionViewModel(string id, string name, ExchangeName exchange)
    {
        Id = id;
        Name = name;
        Exchange = exchange;
    }

    public string Id { get; }

    public string Name { get; }

    public ExchangeName Exchange { get; }

    [ObservableProperty]
    public partial bool IsChecked { get; set; }
}
