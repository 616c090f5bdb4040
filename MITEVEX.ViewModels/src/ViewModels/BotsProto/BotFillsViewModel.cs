/*
 * Shows one bot's fills in a grid sorted newest first. The constructor loads a full snapshot into
 * a keyed cache, subscribes to the bot's fill deltas and then resumes grid updates. Snapshot and
 * deltas go through the same upsert by row key. Dispose releases the grid and unsubscribes the
 * delta handler.
 */
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.ViewModels.Models;
using System.ComponentModel;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
    public class BotFillsViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Rows are keyed by RowKey, so a fill whose key is already present replaces that row
        /// instead of adding a second one.
        /// </summary>
        private readonly SourceCache<UIBotFill, string> _sourceCache = new(fill => fill.RowKey);
        private readonly IBot _bot;

        public DataGridViewModel<UIBotFill, string, UIBotFillViewModel> DataGrid { get; }

        public BotFillsViewModel(IBot bot)
        {
            _bot = bot;

            DataGrid = UIBotFillGridMetadata.CreateDataGrid()
                .Configure(x =>
                {
                    x.ShowHeader = false;
                    x.ShowToolbox = false;
                })
                .WithSort((UIBotFillGridMetadata.Columns.ExecutionTimeUTC, ListSortDirection.Descending))
                .Connect(_sourceCache);

            // The snapshot is loaded before subscribing because its Clear would wipe any delta
            // that had already arrived.
            ApplySnapshot(_bot.GetBotFillsSnapshot());
            _bot.SubscribeToBotFillDeltas(SWSubscribeType.Subscribe, OnBotFillDeltas);

            // The grid starts showing changes only once the snapshot is in the cache.
            DataGrid.ResumeUpdates();
        }

        private void ApplySnapshot(BotFillsDTO snapshot)
        {
            _sourceCache.Edit(updater =>
            {
                // Clearing first makes the snapshot replace everything the cache held.
                updater.Clear();
                foreach (var leg in snapshot.BotLegFills)
                    foreach (var fill in leg.Fills)
                        updater.AddOrUpdate(new UIBotFill(leg.LegGuid, leg.LegName, fill));
            });
        }

        private Task OnBotFillDeltas(BotFillsDTO delta)
        {
            // Deltas add or overwrite rows but never clear or remove them, so earlier fills stay
            // listed.
            _sourceCache.Edit(updater =>
            {
                foreach (var leg in delta.BotLegFills)
                    foreach (var fill in leg.Fills)
                        updater.AddOrUpdate(new UIBotFill(leg.LegGuid, leg.LegName, fill));
            });
            // All the work happens synchronously inside Edit, so a task that has already completed
            // is returned.
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            DataGrid.Dispose();
            // This removes the handler that the constructor registered, so no more deltas reach a
            // cache that is no longer used.
            _bot.SubscribeToBotFillDeltas(SWSubscribeType.Unsubscribe, OnBotFillDeltas);
        }
    }
}
