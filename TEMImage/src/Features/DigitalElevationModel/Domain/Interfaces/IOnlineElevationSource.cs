using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

/// <summary>
///     A remote terrain-height service, described well enough for a use case to pick
///     between it and a local grid before any network work happens.
/// </summary>
public interface IOnlineElevationSource : IElevationSource, IDisposable
{
    /// <summary>The host the service is reached at.</summary>
    string Host { get; }

    /// <summary>The coordinate system the service is constructed for.</summary>
    int Epsg { get; }

    /// <summary>The area the service claims to cover, measured in <see cref="Epsg" />.</summary>
    CoordinateExtent Extent { get; }
}
