/*
 * Holds a nullable expiry date for one filter entry; Update replaces it in place on the same
 * instance.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public sealed class ExpiryFilterItem<TKey>
{
    public ExpiryFilterItem(DateTime? expiry)
    {
        Expiry = expiry;
    }

    public DateTime? Expiry { get; private set; }

    public void Update(DateTime? expiry)
    {
        Expiry = expiry;
    }
}
