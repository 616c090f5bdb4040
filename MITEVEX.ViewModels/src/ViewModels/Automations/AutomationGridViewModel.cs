/*
 * Shows UI automation representations in a dockable grid. The constructor builds the grid with a
 * column chooser and a row hook that gives each row view model this grid and the configuration
 * manager. InitializeAsync loads the saved layout stored under TableConfigId, connects the grid to
 * the provider's cache and starts auto-saving. StopAsync tears all of this down. The table id is
 * only read in InitializeAsync, so SetTableId has to be called before it to change which layout is
 * loaded and saved.
 */
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using CommunityToolkit.Mvvm.Input;
using VirtualGrid.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows.Input;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using System.Threading.Tasks;
using System.Reactive.Linq;
using MITEVEX.ViewModels.Services;
using System.Runtime.Serialization;

namespace MITEVEX.ViewModels.ViewModels.Automations
{
    [DataContract]
    public class AutomationGridViewModel : GridViewModelBase, IDockableContent, ICanRequestToTrade
    {
        /// <summary>
        /// A new Guid is made for each instance unless deserialization or SetTableId replaces it.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Guid TableConfigId { get; set; } = Guid.NewGuid();

        public AutomationGridViewModel(UIAutomationRepresentationSource automationProvider, DataGridConfigurationManager dataGridConfigurationManager)
        {
            AutomationProvider = automationProvider;

            _dataGridConfigurationManager = dataGridConfigurationManager;

            DataGrid = UIAutomationRepresentationGridMetadata.CreateDataGrid()
                .WithColumnChooser()
                .ConfigureRow(ConfigureRow);
        }

        private readonly DataGridConfigurationManager _dataGridConfigurationManager;

        public DataGridViewModel<UIAutomationRepresentation, Guid, UIAutomationRepresentationViewModel> DataGrid { get; }
        protected override DataGridViewModel DataGridBase => DataGrid;

        public UIAutomationRepresentationSource AutomationProvider { get; }

        private void ConfigureRow(UIAutomationRepresentationViewModel x)
        {
            x.SetServices(this, _dataGridConfigurationManager);
        }

        private IDisposable _autoSaveDisposable;

        #region Implementation of IDocumentBase

        public Task InitializeAsync()
        {
            // Connect is chained on the result of LoadConfiguration, so the grid gets its rows
            // from the provider's cache.
            DataGrid.LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
                .Connect(AutomationProvider.Cache);

            // The handle is kept so that StopAsync can end auto-saving.
            _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);

            return Task.CompletedTask;
        }

        public Task StartAsync()
        {
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            // This is null-conditional because the handle is unset if StopAsync runs without
            // InitializeAsync.
            _autoSaveDisposable?.Dispose();
            // The header content is disposed only when it implements IDisposable.
            DataGrid.Dispose();
            (DataGrid.HeaderContent as IDisposable)?.Dispose();
            return Task.CompletedTask;
        }

        #endregion

        #region Implementation of ICanRequestToTrade

        public ICommand RequestInstrumentCommand { get; set; }
        public string? RequestInstrumentMenuHeader { get; set; }

        public void SetTableId(Guid tableConfigId)
        {
            // This only has an effect before InitializeAsync, which is where the id is used.
            TableConfigId = tableConfigId;
        }
        #endregion
    }
}
