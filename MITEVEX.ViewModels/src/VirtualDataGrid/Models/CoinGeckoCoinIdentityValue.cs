/*
 * Holds a coin's name and symbol as one value that sorts by name first and then by symbol, both
 * ignoring case, and prints as the name followed by the symbol.
 */
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using System;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models
{
    [Cell(GenerateWrapper = true)]
    public readonly record struct CoinGeckoCoinIdentityValue(
        string Name,
        string Symbol)
        : IComparable<CoinGeckoCoinIdentityValue>
    {
        public int CompareTo(CoinGeckoCoinIdentityValue other)
        {
            int cmp = string.Compare(
                Name,
                other.Name,
                StringComparison.OrdinalIgnoreCase);

            if (cmp != 0)
                return cmp;

            // Symbol only decides between equal names: ("Alpha","A") sorts before ("alpha","b").
            return string.Compare(
                Symbol,
                other.Symbol,
                StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() => $"{Name} {Symbol}";
    }
}
