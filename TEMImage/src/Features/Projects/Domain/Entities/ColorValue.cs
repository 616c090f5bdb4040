namespace TEMImage.Features.Projects.Domain.Entities;

/// <summary>A colour as one 32-bit ARGB value.</summary>
public readonly record struct ColorValue(int Argb);
