/*
 * Holds the dashboard records that the dashboard manager keeps in memory, clones and serialises.
 * The shared base carries a layout identity, an active flag and template tracking. Each subclass
 * adds the data for one kind of dashboard: DMA dashboards keep a symbol, an exchange and an API
 * key identifier, and instrument-link dashboards keep a title, a widget flag and per-colour
 * selections. UserDashboardInfo entries are converted into instrument-link records when the file
 * is loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Model.Core;
using Dock.Model.Avalonia.Controls;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;

namespace MITEVEX.ViewModels.ViewModels.Dashboards
{
    public abstract class DashboardInfo : ViewModelBase
    {
        /// <summary>
        /// Each new instance gets a fresh identifier, which loading and cloning overwrite. The same
        /// value names the per-layout file "{LayoutId}.json" in the storage folder.
        /// </summary>
        public Guid LayoutId { get; set; } = Guid.NewGuid();

        private bool _isActive;
        /// <summary>
        /// SetProperty raises a change notification only when the value actually changes.
        /// </summary>
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

        /// <summary>
        /// The instantiated dashboard type this layout was created from. Null for custom layouts.
        /// </summary>
        public Guid? TemplateLayoutId { get; set; }

        /// <summary>
        /// True once this dashboard's layout has diverged from its template.
        /// </summary>
        public bool IsLayoutDivergedFromTemplate { get; set; }
    }

    /// <summary>Legacy dashboard info type, migrated to <see cref="InstrumentLinkDashboardInfo" /> on startup.</summary>
    [Obsolete("Legacy dashboard info type, migrated to InstrumentLinkDashboardInfo on startup.")]
    public partial class UserDashboardInfo : DashboardInfo
    {
        [ObservableProperty]
        private string _title = string.Empty;
    }

    public partial class DmaDashboardInfo : DashboardInfo
    {
        [ObservableProperty]
        public partial string SymbolSW { get; set; }

        [ObservableProperty]
        public partial ExchangeName ExchangeName { get; set; }

        [ObservableProperty]
        public partial string ApiKeyUniqueId { get; set; }
    }

    public class ColorSelectionInfo
    {
        public string? Symbol { get; set; }
        public ExchangeName Exchange { get; set; }
        public string? ApiKey { get; set; }
    }

    public partial class InstrumentLinkDashboardInfo : DashboardInfo
    {
        [ObservableProperty]
        public partial string Title { get; set; } = string.Empty;

        public bool HideInstrumentsInWidgets { get; set; }

        /// <summary>
        /// Keyed by link colour, so each colour holds at most one selection. Snapshots copy both
        /// the dictionary and every ColorSelectionInfo inside it.
        /// </summary>
        public Dictionary<InstrumentLinkColor, ColorSelectionInfo> Selections { get; set; } = [];
    }
}
