/*
 * Holds optional text together with an asynchronous callback that receives an edited string.
 * Sorting uses the text alone, and the text is what it prints.
 */
using System;
using System.Threading.Tasks;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models
{
    [Cell(GenerateWrapper  = true)]
    public readonly record struct EditableTextValue(
        string? Text,
        Func<string?, Task> EditTask) 
        : IComparable<EditableTextValue>
    {
        public int CompareTo(EditableTextValue other)
        {
            // StringComparison.OrdinalIgnoreCase gives you a stable, deterministic, locale-independent
            // comparison often used for columns.
            return string.Compare(Text, other.Text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns Text unchanged, so a null Text gives null.
        /// </summary>
        public override string ToString() => Text;
    }
}
