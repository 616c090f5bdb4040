namespace BriveZa.DevTools.ViewModels;

/// <summary>
/// Payload describing a simulated trade-idea toast.
/// </summary>
/// <param name="Pair">The instrument the idea is for.</param>
/// <param name="Venue">The exchange/venue the idea applies to.</param>
/// <param name="Bias">The directional lean being proposed.</param>
/// <param name="Entry">The suggested entry zone or level.</param>
/// <param name="RiskNote">Free-text notes about risk.</param>
/// <param name="Confidence">How confident the idea is.</param>
public sealed record DevToolsTradeIdeaToast(
    string Pair,
    string Venue,
    string Bias,
    string Entry,
    string RiskNote,
    string Confidence);
