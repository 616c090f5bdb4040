/*
 * Header for the algo manager grid that keeps a sort picker and an archived toggle in step with
 * the grid and with the UI settings. Initialize applies the current settings, then listens to grid
 * configuration changes, which select the picker entry matching the grid's sorted column. It also
 * listens to settings changes, which rebuild the grid's grouping with the Archived column first or
 * removed. Picking a sort writes it into the grid unless the flag raised during that grid-driven
 * sync is set. Toggling archived goes out through the settings service, and Dispose removes the
 * settings subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;


namespace MITEVEX.ViewModels.ViewModels.Algos.TableHeader
{
    public partial class AlgoManagerTableHeaderViewModel : AlgoTableHeaderViewModelBase, IDisposable
    {
        /// <summary>
        /// Kept so the event handler and the settings callback can reach the grid after
        /// construction.
        /// </summary>
        private readonly AlgoGridViewModel _algoGrid;
        [ObservableProperty] public partial bool ShowArchived { get; set; }

        /// <summary>
        /// True only while the ConfigurationChanged handler assigns SelectedSorted, so
        /// OnSelectedSortedChanged does not send that grid-derived value back to the grid as a new
        /// sort.
        /// </summary>
        private bool _suppressSelectedSortChanged;

        [ObservableProperty] public partial SortBy<UIAlgoRepresentation>? SelectedSorted { get; set; }
        /// <summary>
        /// Each access builds a new list of 14 entries; every entry pairs a label with a direction
        /// and a metadata column, and the same column can appear twice, once per direction.
        /// </summary>
        public List<SortBy<UIAlgoRepresentation>> AvailableSortColumns =>
        [
            // Creation Time
            new SortBy<UIAlgoRepresentation>("Creation Time - Oldest First", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.CreationTime),
            new SortBy<UIAlgoRepresentation>("Creation Time - Newest First", ListSortDirection.Descending,
                UIAlgoRepresentationGridMetadata.Columns.CreationTime),

            // Start Time
            new SortBy<UIAlgoRepresentation>("Start Time - Oldest First", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.StartTime),
            new SortBy<UIAlgoRepresentation>("Start Time - Newest First", ListSortDirection.Descending,
                UIAlgoRepresentationGridMetadata.Columns.StartTime),

            // End Time
            new SortBy<UIAlgoRepresentation>("End Time - Oldest First", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.EndTime),
            new SortBy<UIAlgoRepresentation>("End Time - Newest First", ListSortDirection.Descending,
                UIAlgoRepresentationGridMetadata.Columns.EndTime),

            // Alphabetical
            new SortBy<UIAlgoRepresentation>("Symbol", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.SymbolExchange),
            new SortBy<UIAlgoRepresentation>("Account", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.AccountName),

            // Numeric
            new SortBy<UIAlgoRepresentation>("Filled Quantity", ListSortDirection.Descending,
                UIAlgoRepresentationGridMetadata.Columns.FilledPercentage),

            // Enum / Type
            new SortBy<UIAlgoRepresentation>("Algo Type", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.AlgoName),
            new SortBy<UIAlgoRepresentation>("Side", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.OrderSide),
            new SortBy<UIAlgoRepresentation>("Order Vol (user)", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser),
            new SortBy<UIAlgoRepresentation>("Display State", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.DisplayState),
            new SortBy<UIAlgoRepresentation>("Action", ListSortDirection.Ascending,
                UIAlgoRepresentationGridMetadata.Columns.ActionText)
        ];

        public AlgoManagerTableHeaderViewModel(AlgoGridViewModel algoGrid) : base(algoGrid)
        {
            _algoGrid = algoGrid;
        }

        /// <summary>
        /// Call after construction; the current settings are applied before the grid handler and
        /// the settings subscription are added.
        /// </summary>
        public void Initialize()
        {
            var settings = DesktopServices.UISettingsService.GetUISettingsClone();
            OnSettingsChanged(settings);

            _algoGrid.DataGrid.ConfigurationChanged += (_, _) =>
            {
                try
                {
                    // Don't change the selected sorted if the grid is showing all 
                    // columns (Means no algos are visible), otherwise will then try to
                    // find a matching sort with All Columns
                    if (_algoGrid.DataGrid.DefaultAllColumns is null || !_algoGrid.DataGrid.IsInitialized)
                    {
                        return;
                    }

                    // Set after the early return so that return never leaves the flag raised; the
                    // reset below runs after the catch too, so a thrown lookup also clears it.
                    _suppressSelectedSortChanged = true;
                    
                    // Clear the sorting in the combobox, as it won't match exactly sorting. This would
                    // but only supress the binding in the code behind
                    SelectedSorted = null;
                    // SingleOrDefault yields null when no column is sorted and throws into the
                    // catch below when more than one is.
                    var sortedItem = _algoGrid.DataGrid.AllColumns.Values.SingleOrDefault(x => x.SortDirection.HasValue);
                    // The first query matches both header and direction: if the grid sorts the
                    // StartTime header descending, it picks Start Time - Newest First. If the
                    // grid's direction has no entry, such as Symbol sorted descending, the
                    // fallback takes the entry for that header alone, here Symbol ascending.
                    SelectedSorted =
                        AvailableSortColumns
                            .Where(x =>
                            {
                                // This are the columns that VirtualGrid allows to search against (their catalogued). It will
                                // return null if the column being queries is not found / added in the column catalogue.
                                return ReferenceEquals(_algoGrid.DataGrid.GetHeader(x.Column), sortedItem) &&
                                       x.Direction == sortedItem.SortDirection;
                            })
                            .SingleOrDefault()
                        // If no direction could be found, just get ignore the sort direction.
                        ?? AvailableSortColumns.Where(x => ReferenceEquals(_algoGrid.DataGrid.GetHeader(x.Column), sortedItem)).SingleOrDefault();
                }
                catch (Exception e)
                {
                    GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(Initialize));
                }

                _suppressSelectedSortChanged = false;
            };
            
            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnSettingsChanged);
        }

        /// <summary>
        /// Returns a completed task at once; the work runs later on the main thread scheduler, so
        /// awaiting this does not wait for the grid update.
        /// </summary>
        private Task OnSettingsChanged(UISettingsDTO arg)
        {
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                // Set before the grid checks so the toggle reflects the settings even when the
                // grid is not ready yet.
                ShowArchived = arg.ShowArchivedAlgosInAlgoManager;

                try
                {
                    if (_algoGrid.DataGrid.DefaultAllColumns is null || !_algoGrid.DataGrid.IsInitialized)
                    {
                        return;
                    }

                    // Copies the current group headers so the list can be edited before it is
                    // handed back.
                    var columnsToGroup = _algoGrid.DataGrid.Groups.ToList();

                    // Remove in case showing isn't required
                    columnsToGroup.Remove(_algoGrid.DataGrid.GetHeader(UIAlgoRepresentationGridMetadata.Columns.Archived));
                    
                    // Insert in order to preserve the column order for showing
                    if (ShowArchived)
                    {
                        // Index 0 makes Archived the outermost group: grouped by Account and
                        // Symbol with ShowArchived on becomes Archived, Account, Symbol; with it
                        // off, the grouping stays Account, Symbol.
                        columnsToGroup.Insert(0,   _algoGrid.DataGrid.GetHeader(UIAlgoRepresentationGridMetadata.Columns.Archived));
                    }
                    
                    // 1. Force Group Column Determination off of UI elements
                    var newGroupDescriptions = columnsToGroup.Select(x => 
                        _algoGrid.DataGrid.DefaultAllColumns.Single(y => 
                            ReferenceEquals(_algoGrid.DataGrid.GetHeader(y), x)
                    )).ToArray();

                    _algoGrid.DataGrid.SetInitialGroupedColumns(newGroupDescriptions);
                }
                catch (Exception e)
                {
                    GlobalServices.Logger.Error_UI(e, nameof(OnSettingsChanged));
                }
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// The toolkit generates ShowArchivedChangedCommand from this method; it copies the
        /// settings, changes only the archived flag and hands the whole copy to UpdateTo.
        /// </summary>
        [RelayCommand]
        private async Task ShowArchivedChanged()
        {
            try
            {
                var settings = DesktopServices.UISettingsService.GetUISettingsClone();
                settings.ShowArchivedAlgosInAlgoManager = ShowArchived;
                await DesktopServices.UISettingsService.UpdateTo(settings);

            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, nameof(ShowArchivedChanged));
            }
        }

        public void Dispose()
        {
            // Passes the same method group as Initialize so the service can match and remove that
            // subscription.
            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
        }
        
        /// <summary>
        /// Called by the toolkit after SelectedSorted changes. A null value does nothing, so
        /// clearing the picker leaves the grid's current sort in place.
        /// </summary>
        partial void OnSelectedSortedChanged(SortBy<UIAlgoRepresentation>? value)
        {
            try
            {               
                if (_suppressSelectedSortChanged)
                {
                    return;
                }
                
                if (value is not null)
                {
                    _algoGrid.DataGrid.WithSort((value.Column, value.Direction));
                }
            }
            catch (Exception e)
            {
                GlobalServices.Logger.Error_UI(e, nameof(OnSelectedSortedChanged));
            }
        }
    }
}
