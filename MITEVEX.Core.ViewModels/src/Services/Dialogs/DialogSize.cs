/*
 * Width and height for dialog windows, as an immutable value.
 */
namespace MITEVEX.Core.ViewModels.Services.Dialogs;

public readonly record struct DialogSize(double Width, double Height)
{
    public double Width { get; init; } = Width;
    public double Height { get; init; } = Height;
}
