/*
 * Wraps one custom balance record with edit and delete actions already bound to this row, so
 * callers pass only the new value.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.ViewModels.ViewModels.CustomBalances;

public sealed class CustomBalanceEditorRow
{
    public CustomBalanceDTO Balance { get; }
    public Guid Id => Balance.CustomBalanceId;
    public Func<decimal?, Task> EditBalanceTask { get; }
    public Func<string, Task> EditDescriptionTask { get; }
    public IAsyncRelayCommand DeleteCommand { get; }

    public CustomBalanceEditorRow(
        CustomBalanceDTO balance,
        Func<CustomBalanceEditorRow, decimal?, Task> editBalance,
        Func<CustomBalanceEditorRow, string, Task> editDescription,
        Func<CustomBalanceEditorRow, Task> delete)
    {
        Balance = balance;
        // Each lambda captures this row, so the shared handlers learn which row called them.
        EditBalanceTask = value => editBalance(this, value);
        EditDescriptionTask = value => editDescription(this, value);
        DeleteCommand = new AsyncRelayCommand(() => delete(this));
    }
}
