/*
 * Builds instrument link menu items from DMA request parameters. When any are returned, they
 * replace the default trade menu item.
 */
using System.Collections.Generic;
using VirtualGrid.Avalonia.ViewModels.Common;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.Helpers;

public interface IInstrumentLinkMenuProvider
{
    IEnumerable<IMenuItemViewModel> BuildInstrumentLinkMenuItems(
        IRequestDMAParameters parameters);
}
