namespace MITEVEX.Core.ViewModels.Services.Platform;

/// <summary>
/// An image the platform's <see cref="IImageDecoder"/> decoded, for a view to show. Disposing it
/// releases the decoded pixels.
/// </summary>
public interface IDecodedImage : IDisposable
{
}
