using Mapsui.Layers;
using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Service
{
    /// <summary>
    /// Factory interface for creating base map layers from base map options.
    /// This abstraction allows for platform-specific implementations to be injected into the core module.
    /// </summary>
    public interface IBaseMapLayerFactory
    {
        /// <summary>
        /// Creates a Mapsui layer from the provided base map option.
        /// </summary>
        /// <param name="option">The base map option containing URL template and configuration.</param>
        /// <returns>A Mapsui layer ready for rendering, or null if creation fails.</returns>
        ILayer? CreateLayer(BaseMapOption option);
    }
}
