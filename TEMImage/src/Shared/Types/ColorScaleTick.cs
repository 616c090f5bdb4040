namespace TEMImage.Shared.Types;

/// <summary>
/// "Nice"-rounded tick for a color-scale axis: the converted position within
/// [0, 1] and its display label.
/// </summary>
/// <param name="Position">Tick position as a fraction in `[0, 1]`.</param>
/// <param name="Label">Tick label string.</param>
public sealed record ColorScaleTick(double Position, string Label);
