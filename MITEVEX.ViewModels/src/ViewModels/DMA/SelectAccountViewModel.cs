/*
 * Holds the accounts offered for selection and starts with the first one selected, or null when
 * the sequence is empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MITEVEX.ViewModels.ViewModels.DMA
{
    public partial class SelectAccountViewModel : ViewModelBase
    {

        /// <summary>
        /// Filled once in the constructor; the getter-only property keeps the same collection
        /// instance for bindings.
        /// </summary>
        public ObservableCollection<ISWExchange> Accounts { get; } = new ObservableCollection<ISWExchange>();


        [ObservableProperty]
        ISWExchange selectedAccount;
        public SelectAccountViewModel(IEnumerable<ISWExchange> accounts)
        {
            Accounts.AddRange(accounts);
            SelectedAccount = accounts.FirstOrDefault();
        }
    }
}
