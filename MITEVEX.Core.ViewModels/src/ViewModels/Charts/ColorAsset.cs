/*
 * Holds four byte components, named R, G, B and A, that can only be set during initialization.
 */
namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public class ColorAsset
{
    public byte R { get; init; }
    public byte G { get; init; }
    public byte B { get; init; }
    public byte A { get; init; }
}
