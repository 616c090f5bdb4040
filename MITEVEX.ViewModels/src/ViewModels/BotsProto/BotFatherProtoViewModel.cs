/*
 * Hosts a grid of bot rows, shows insights for the single selected bot, and offers commands to
 * open a bot document, stop all bots, archive all live bots and delete all archived ones.
 * InitializeAsync gives the grid its table id and columns before the grid initializes. StartAsync
 * and StopAsync attach and detach selection tracking, while PauseAsync and ResumeAsync forward to
 * the grid and to the current insight. A selection change looks the bot up through the bot father
 * and replaces BotInsight, and the change hook disposes the replaced instance. The bulk commands
 * work through the cached rows, carry on past failures and report the failure count in an overlay
 * dialog.
 */
using System.Runtime.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.ViewModels.Services;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
    [DataContract]
    public partial class BotFatherProtoViewModel : ViewModelBase, IDockableContent
    {
        /// <summary>
        /// Serialized and required, so a restored view keeps its grid table id; a new view gets a
        /// fresh Guid, which InitializeAsync hands to the grid.
        /// </summary>
        [DataMember(IsRequired = true)] public Guid TableConfigId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Holds one entry per BotName value, in the order Enum.GetValues returns them.
        /// </summary>
        public IReadOnlyList<BotName> AvailableBots { get; } = Enum.GetValues<BotName>();

        [ObservableProperty]
        public partial string Title { get; private set; } = "BotFather Proto";

        [ObservableProperty]
        public partial BotName SelectedBotName { get; set; } = BotName.Spreader;

        [ObservableProperty]
        public partial bool IsEmptySelection { get; private set; } = true;

        private readonly IBotFather _botFather;
        private readonly UIBotRepresentationSource _botSource;
        private readonly ITabManager _tabManager;
        private readonly ILogger _logger;

        [ObservableProperty]
        public partial BotInsightsViewModel? BotInsight { get; private set; }

        public static String Header = "BotFather Proto";
        public static String IconKey = "authenticatorIcon";
        
        public BotFatherProtoViewModel(
            BotProtoGridViewModel botProtoGrid,
            IBotFather botFather,
            UIBotRepresentationSource botSource,
            ITabManager tabManager,
            ILogger logger)
        {
            BotProtoGrid = botProtoGrid;
            _botFather = botFather;
            _botSource = botSource;
            _tabManager = tabManager;
            _logger = logger;
        }

        public BotProtoGridViewModel BotProtoGrid { get; }

        public async Task InitializeAsync()
        {
            // The table id is set before the columns are applied and before the grid initializes.
            BotProtoGrid.SetTableId(TableConfigId);
            BotProtoGrid.DataGrid
                .WithColumns(
                    UIBotRepresentationGridMetadata.Columns.All,
                    UIBotRepresentationGridMetadata.Columns.Visible)
                .Configure(x => x.ShowToolbox = false);
            await BotProtoGrid.InitializeAsync();
        }

        public async Task StartAsync()
        {
            // Selection is only tracked between StartAsync and StopAsync.
            BotProtoGrid.DataGrid.SelectionChanged += OnGridSelectionChanged;
            await BotProtoGrid.StartAsync();
        }

        public async Task StopAsync()
        {
            BotProtoGrid.DataGrid.SelectionChanged -= OnGridSelectionChanged;
            // Setting null runs OnBotInsightChanged, which disposes the insight being cleared.
            BotInsight = null;
            await BotProtoGrid.StopAsync();
        }

        public async Task PauseAsync()
        {
            await BotProtoGrid.PauseAsync();
            // BotInsight is null unless exactly one known bot is selected, so suspend is skipped
            // otherwise.
            BotInsight?.Suspend();
        }

        public async Task ResumeAsync()
        {
            await BotProtoGrid.ResumeAsync();
            BotInsight?.Resume();
        }

        private void OnGridSelectionChanged(object? sender, EventArgs e)
        {
            var selectedRows = BotProtoGrid.DataGrid.SelectedRows;
            // Nothing selected or a multi-select: treat as an empty selection.
            var row = selectedRows.Count == 1 ? selectedRows[0].Row : null;
            IsEmptySelection = row is null;
            if (row is null)
            {
                BotInsight = null;
                return;
            }

            // A row whose bot is not in the current session gets no insight.
            if (!_botFather.TryGetSessionBot(row.BotGuid, out var bot) || bot is null)
            {
                BotInsight = null;
                return;
            }

            // Reselecting the row of the bot already shown keeps the existing insight instead of
            // building and disposing one.
            if (BotInsight?.Bot.GetBotGuid() == row.BotGuid) return;
            // The previous insight, if any, is disposed by the change hook when this assignment
            // replaces it.
            BotInsight = new BotInsightsViewModel(bot!);
        }

        [RelayCommand]
        private async Task Go()
        {
            try
            {
                // Only Spreader opens a document; any other selected value shows an error dialog
                // instead.
                switch (SelectedBotName)
                {
                    case BotName.Spreader:
                        _tabManager.SelectOrCreateTab<SpreaderBotProtoDocumentViewModel>();
                        break;
                    default:
                        await ShowMessageDialog("Error", $"Unable to create bot type {SelectedBotName}.");
                        break;
                }
            }
            catch (Exception ex)
            {
                await _logger.Error_UI(ex, nameof(Go));
            }
        }

        [RelayCommand]
        private async Task StopAll()
        {
            try
            {
                await _botFather.StopAllBots();
            }
            catch (Exception ex)
            {
                await _logger.Error_UI(ex, nameof(StopAll));
            }
        }

        [RelayCommand]
        private async Task ArchiveAll()
        {
            // ToList takes a snapshot before any await, so the loop runs over a fixed list even if
            // the cache changes while bots are archived. Rows without BotInfo are skipped because
            // ArchiveBot needs it.
            var toArchive = _botSource.Cache.Items
                .Where(x => !x.IsArchived && x.BotInfo != null)
                .ToList();

            // A failed bot is counted and logged, and the loop moves on. For example, with 5 rows
            // of which 2 throw, the dialog reads "Could not archive 2 of 5 Bots".
            var failed = 0;
            foreach (var row in toArchive)
            {
                try
                {
                    await _botFather.ArchiveBot(row.BotInfo!);
                }
                catch (Exception ex)
                {
                    failed++;
                    await _logger.Error(ex, nameof(ArchiveAll));
                }
            }

            if (failed > 0)
                await ShowMessageDialog("Archive All",
                    $"Could not archive {failed} of {toArchive.Count} Bots: are they still running? " +
                    "See the logs for details.");
        }

        [RelayCommand]
        private async Task DeleteAll()
        {
            // Only archived rows are deleted; live rows are skipped.
            var toDelete = _botSource.Cache.Items
                .Where(x => x.IsArchived)
                .ToList();

            var failed = 0;
            foreach (var row in toDelete)
            {
                try
                {
                    // Archived rows are deleted by their Guid alone, unlike archiving, which
                    // passes BotInfo.
                    await _botFather.DeleteArchivedBot(row.BotGuid);
                }
                catch (Exception ex)
                {
                    failed++;
                    await _logger.Error(ex, nameof(DeleteAll));
                }
            }

            // The dialog only appears when at least one delete threw; a full success shows
            // nothing.
            if (failed > 0)
                await ShowMessageDialog("Delete All",
                    $"Could not delete {failed} of {toDelete.Count} archived Bots. See the logs for details.");
        }

        private async Task ShowMessageDialog(string title, string message)
        {
            // If no dialog service is resolved for the main window scope, the message is dropped
            // without a notice.
            var dialogService = GetService<IOverlayDialogService>(OverlayScope.MainWindow);
            if (dialogService is not null)
                await dialogService.ShowMessage(title, message);
        }

        partial void OnBotInsightChanged(BotInsightsViewModel? oldValue, BotInsightsViewModel? newValue)
        {
            // Only the outgoing instance is disposed; the new value is left to the next change or
            // to StopAsync.
            oldValue?.Dispose();
        }
    }
}
