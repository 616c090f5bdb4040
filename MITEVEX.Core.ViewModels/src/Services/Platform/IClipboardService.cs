using System.Threading.Tasks;

namespace MITEVEX.Core.ViewModels.Services.Platform;

/// <summary>
/// Only text can be placed on the clipboard through this contract.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Sets an item to the clipboard with the specified value.
    /// </summary>
    /// <param name="text">The text to set on the clipboard.</param>
    Task SetTextAsync(string text);
}
