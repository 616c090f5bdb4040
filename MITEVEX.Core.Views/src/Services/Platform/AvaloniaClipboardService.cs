using Avalonia.Input.Platform;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.Core.Views.Services.Platform;

public sealed class AvaloniaClipboardService(IClipboard clipboard) : IClipboardService
{
    public Task SetTextAsync(string text) => clipboard.SetTextAsync(text);
}
