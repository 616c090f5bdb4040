/*
 * Holds the current balance DTOs in a DynamicData cache keyed by UniqueId and keeps it in step
 * with balance notifications from the funnel; callers reach it through Cache. The constructor also
 * hands the currency converter to SWBalanceDTOViewModel through its static SetServices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using ReactiveUI;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.Balances;

namespace MITEVEX.ViewModels.Services
{
    public class BalancesDTOSource
    {
        readonly SourceCache<SWBalanceDTO, int> _sourceCache = new SourceCache<SWBalanceDTO, int>(dto => dto.UniqueId);

        public BalancesDTOSource(ISWFunnel swFunnel, ITheCurrencyConverter currencyConverter)
        {
            _sourceCache.Connect().Publish().RefCount();
            swFunnel.SubscribeToBalances(SWSubscribeType.Subscribe, OnBalances);
            SWBalanceDTOViewModel.SetServices(currencyConverter);
        }

        /// <summary>
        /// Each notification is applied as one Edit, with adds and updates before deletions, so
        /// observers see one changeset and an entry listed in both ends up removed.
        /// </summary>
        private Task OnBalances(SWBalanceNotification deltaNotification)
        {
            _sourceCache.Edit(edit =>
            {
                edit.AddOrUpdate(deltaNotification.AddedOrUpdated);
                edit.Remove(deltaNotification.Deleted);
            });
            return Task.CompletedTask;
        }
        
        public ISourceCache<SWBalanceDTO, int> Cache => _sourceCache;
    }
}
