using System.Threading.Tasks;
using TEMImage.Lang;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Shared.UI.Pages.Main.Application;

/// <summary>Asks for the two target currents in the program's min/max dialog.</summary>
public sealed class AvaloniaTargetCurrentPrompt(IDialogService dialogs) : ITargetCurrentPrompt
{
    public async Task<(double Low, double High)?> PromptAsync(double? currentLow, double? currentHigh)
    {
        var (low, high) = await dialogs.PromptMinMaxAsync(
            Resources.TargetCurrent_Title,
            Resources.TargetCurrent_LowMoment,
            Resources.TargetCurrent_HighMoment,
            currentLow,
            currentHigh,
            0,
            double.MaxValue);
        return low is { } l && high is { } h ? (l, h) : null;
    }
}
