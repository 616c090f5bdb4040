/*
 * Builds context-menu item view models for trading, details and currency conversions, and shows
 * the matching dialogs. GetTradeInstrumentMenuItems prefers the items from an instrument link
 * provider and falls back to a single DMA item bound to the handler's RequestInstrumentCommand.
 * ShowDetailsDialog turns any tag into indented JSON and opens it in a details dialog.
 * ShowConversionsDialog lists each currency conversion of a record, labelled by its grid column
 * header where one exists. Both dialog methods log exceptions instead of throwing them.
 */
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;

namespace MITEVEX.ViewModels.Helpers;

public static class ContextMenuHelpers
{
    public static IEnumerable<VirtualGrid.Avalonia.ViewModels.Common.IMenuItemViewModel> GetTradeInstrumentMenuItems(
        ICanRequestToTrade requestHandler,
        IInstrumentLinkMenuProvider instrumentLinkMenuProvider,
        IRequestDMAParameters parameters)
    {
        // A null provider leaves the list null, and a null or empty list falls through to the
        // fallback item. So a provider that returns any items fully replaces the DMA item.
        var instrumentMenuItems = instrumentLinkMenuProvider?.BuildInstrumentLinkMenuItems(parameters).ToList();
        if (instrumentMenuItems is { Count: > 0 })
        {
            return instrumentMenuItems;
        }

        // Without a command there is nothing to bind, so an empty sequence is returned rather than
        // a menu item that does nothing.
        if (requestHandler.RequestInstrumentCommand is null)
        {
            return Array.Empty<VirtualGrid.Avalonia.ViewModels.Common.IMenuItemViewModel>();
        }

        return
        [
            new MenuItemViewModel()
            {
                // A null header on the handler falls back to the default text.
                Header = requestHandler.RequestInstrumentMenuHeader ?? "Trade DMA",
                IconResourceName = "iconDmaOutline",
                Command = requestHandler.RequestInstrumentCommand,
                CommandParameter = parameters,
            }
        ];
    }

    public static IEnumerable<VirtualGrid.Avalonia.ViewModels.Common.IMenuItemViewModel> GetDetailsAndCurrencyConversionMenuItems(ICommand detailsCommand, ICommand currencyConversionCommand) =>
    new List<MenuItemViewModel>
    {
        GetDetailsMenuItem(detailsCommand),
        GetCurrencyConversionMenuItem(currencyConversionCommand),
    };

    public static MenuItemViewModel GetDetailsMenuItem(ICommand detailsCommand) => new()
    {
        Header = "Details",
        IconResourceName = "iconInformation",
        Command = detailsCommand,
    };

    public static MenuItemViewModel GetCurrencyConversionMenuItem(ICommand currencyConversionCommand) => new()
    {
        Header = "Currency Conversions",
        IconResourceName = "iconCurrencyConversion",
        Command = currencyConversionCommand,
    };

    /// <summary>
    /// Passes no maximum size, which selects the simple dialog path below.
    /// </summary>
    public static async Task ShowDetailsDialog(object tag, string title)
            => await ShowDetailsDialog(tag, title, maximumInitialSize: null);

    public static async Task ShowDetailsDialog(
        object tag,
        string title,
        Core.ViewModels.Services.Dialogs.DialogSize? maximumInitialSize)
    {
        try
        {

            string json = string.Empty;
            // A string tag is taken as JSON text, and any other object is serialized first. Either
            // way the text is parsed again so it can be written out indented. Invalid JSON text
            // makes Parse throw, which ends in the logged catch.
            if (tag is string s)
            {
                json = s;
            }
            else
            {
                json = JsonSerializer.Serialize(tag);
            }
            using var jsonDoc = JsonDocument.Parse(json);
            var formattedJson = JsonSerializer.Serialize(jsonDoc.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true
            });


            // The second argument is 600 when no maximum size is given and positive infinity when
            // one is, which leaves the limit to the config's MaximumInitialSize.
            var content = new DetailsDialogViewModel(formattedJson, maximumInitialSize is null ? 600 : double.PositiveInfinity);
            if (maximumInitialSize is { } resolvedMaximumInitialSize)
            {
                await DesktopServices.WindowDialogService.ShowDialog(new Core.ViewModels.Services.Dialogs.WindowDialogConfig
                {
                    Title = title,
                    Content = content,
                    MaximumInitialSize = resolvedMaximumInitialSize,
                    CanResize = true
                });
            }
            else
            {
                await DesktopServices.WindowDialogService.ShowDialog(title: title, content);
            }
        }
        catch(Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(ShowDetailsDialog));
        }
    }

    public static async Task ShowConversionsDialog(CCUserRecord ccUserRecord, VirtualGrid.Avalonia.ViewModels.DataGridViewModel grid)
    {
        try
        {

            string conversionDetails = "";
            foreach(string converstionkey in ccUserRecord.CurrencyConversions.Keys)
            {
                // A null header from ColumnHeaderForDtoProperty switches the line to naming the
                // property key instead. Each conversion adds one line followed by a blank line.
                if (ccUserRecord.CurrencyConversions.TryGetValue(converstionkey, out CurrencyConversion conversion))
                {
                    string header = grid.ColumnHeaderForDtoProperty(converstionkey);

                    conversionDetails = header != null
                        ? $"{conversionDetails}For column '{header}' converted {conversion.ToDisplayString()}{Environment.NewLine}{Environment.NewLine}"
                        : $"{conversionDetails}For property '{converstionkey}' converted {conversion.ToDisplayString()}{Environment.NewLine}{Environment.NewLine}";
                }
            }

            // The placeholder appears only for an empty dictionary, because any entry adds text.
            if (string.IsNullOrWhiteSpace(conversionDetails) && ccUserRecord.CurrencyConversions.Count == 0)
            {
                conversionDetails = "No currency conversions";
            }
            var content = new DetailsDialogViewModel(conversionDetails, 600);
            await content.ShowDialogAsync(DesktopServices.WindowDialogService);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(ShowConversionsDialog));
        }
    }
}
