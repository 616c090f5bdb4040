/*
 * Turns a grid row selection into the flat list of data rows an action should apply to.
 * GetChildItemsForAction rejects a selection that spans more than one group depth, or that mixes
 * groups with plain rows. In that case it shows a dialog and returns an empty list with a count of
 * zero. Otherwise each plain row contributes itself, each group contributes whatever
 * getDescendants returns for its key, and the number of selected groups is returned alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid;
using VirtualGrid.Common;
using MITEVEX.Core.ViewModels.Services.Dialogs;

namespace MITEVEX.ViewModels.Helpers;
public static class SWDataGridHelpers
{
    public static async Task<(List<T> childItems, int groupCount)> GetChildItemsForAction<T, TKey>(this IReadOnlyList<RowPresentation<T, TKey>> selection, Func<ProjectionKey<TKey>, IReadOnlyList<T>> getDescendants) where T: class, new()
    {
        List<RowPresentation<T, TKey>> items = new();
        List<RowPresentation<T, TKey>> groups = new();

        if (selection.Select(x => x.GroupDepth).Distinct().Count() > 1)
        {
            await DesktopServices.WindowDialogService.ShowDialog("Invalid Selection", "Invalid combination of items." + Environment.NewLine
                + "Cannot select both a parent group and a child group at the same time.", "OK");
            return (new(), 0);
        }


        foreach (var p in selection)
        {
            if (p.IsGroup)
            {
                groups.Add(p);
            }
            else
            {
                items.Add(p);
            }
        }

        if (items.Count > 0 && groups.Count > 0)
        {
            await DesktopServices.WindowDialogService.ShowDialog("Invalid Selection", "Invalid combination of items." + Environment.NewLine
                + "Please select either a group or its items, but not both.", "OK");
            return (new(), 0);
        }

        return (selection.SelectMany(item =>
        {
            if (!item.IsGroup)
            {
                // A row whose Row is null contributes nothing, so no null entry reaches the
                // result.
                T row = item.Row;
                return row switch
                {
                    null => Array.Empty<T>(),
                    _ => [row],
                };
            }

            // Groups depend on the caller's getDescendants, which receives the group's
            // EffectiveKey.
            return getDescendants(item.EffectiveKey);
        }).ToList(), groups.Count);
    }
}
