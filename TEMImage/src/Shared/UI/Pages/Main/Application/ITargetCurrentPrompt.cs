using System.Threading.Tasks;

namespace TEMImage.Shared.UI.Pages.Main.Application;

/// <summary>Asks the user for a project's low- and high-moment target currents.</summary>
public interface ITargetCurrentPrompt
{
    /// <summary>Null when the user cancels.</summary>
    Task<(double Low, double High)?> PromptAsync(double? currentLow, double? currentHigh);
}
