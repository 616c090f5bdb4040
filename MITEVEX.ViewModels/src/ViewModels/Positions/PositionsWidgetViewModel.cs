/*
 * Puts the positions grid into a dashboard widget titled "Positions". On initialization it
 * configures a compact grid with a fixed column set and a default descending sort on current value
 * in user currency. It then keeps the widget's Count equal to the grid's leaf count until the
 * widget is closed. The header shows the close-positions and filter view models.
 */
using MITEVEX.Models.Enums;
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;

namespace MITEVEX.ViewModels.ViewModels.Positions;

public class PositionsWidgetViewModel : InstrumentAwareWidgetViewModel<PositionsGridViewModel>
{
     private IDisposable? _titleCountSubscription;

     public PositionsWidgetViewModel(
          IServiceProvider provider,
          PositionsGridViewModel content,
          InstrumentSelectionService instrumentSelection)
          : base(provider, content, instrumentSelection, "Positions")
     {
          PublishSelection = true;
          EnableLinkStateOverlay = false;
          HeaderContent = new PositionsWidgetHeaderViewModel(content);
          HeaderVisible = true;
     }

     protected override async Task OnInitialized()
     {
          // Turns off the grid's own header, toolbox and column grouping, and uses small rows.
          Content.DataGrid.Configure(x =>
          {
               x.ShowHeader = false;
               x.ShowToolbox = false;
               x.HeaderSize = default(GridElementSize);
               x.UserCanGroupColumns = false;
               x.IsRowSmall = true;
          }).WithColumns(
               SWPositionGridMetadata.Columns.All,
               SWPositionGridMetadata.Columns.SymbolDisplay,
               SWPositionGridMetadata.Columns.AccountName,
               SWPositionGridMetadata.Columns.QuantityExchange,
               SWPositionGridMetadata.Columns.EntryQuantityInCurrentUserCurrency,
               SWPositionGridMetadata.Columns.CurrentValueUserCurrency,
               SWPositionGridMetadata.Columns.EntryPriceQuoteCurrency,
               SWPositionGridMetadata.Columns.MarkPriceQuoteCurrency,
               SWPositionGridMetadata.Columns.LiquidationPriceQuoteCurrency,
               SWPositionGridMetadata.Columns.UnrealisedPnLUserCurrency,
               SWPositionGridMetadata.Columns.MarginMode,
               SWPositionGridMetadata.Columns.Leverage
          ).WithSort(
               (SWPositionGridMetadata.Columns.CurrentValueUserCurrency, ListSortDirection.Descending)
          );

          // Any earlier subscription is disposed before it is replaced, so initializing again does
          // not leave two subscriptions writing Count.
          _titleCountSubscription?.Dispose();
          _titleCountSubscription = Content.DataGrid
               .ObserveLeafCount()
               .Do(x => Count = x)
               .Subscribe();

          // Base initialization runs only after the grid configuration and the count subscription
          // are in place.
          await base.OnInitialized();
     }

     protected override Task OnClosed()
     {
          // Disposing and clearing the field stops Count updates after close. A later
          // OnInitialized then starts from an empty field.
          _titleCountSubscription?.Dispose();
          _titleCountSubscription = null;
          return base.OnClosed();
     }
}
