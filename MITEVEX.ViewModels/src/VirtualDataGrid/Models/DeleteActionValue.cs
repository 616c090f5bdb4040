/*
 * Pairs a row key with an asynchronous delete command. It sorts by the key's Guid order and shows
 * no text, because ToString returns an empty string.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models
{
    [Cell(GenerateWrapper = true)]
    public readonly record struct DeleteActionValue(
        Guid Key,        
        IAsyncRelayCommand DeleteCommand)
        : IComparable<DeleteActionValue>
    {
        public int CompareTo(DeleteActionValue other)
        {
            return Key.CompareTo(other.Key);
        }

        public override string ToString() => string.Empty;
    }
}
