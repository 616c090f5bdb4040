using Microsoft.Extensions.DependencyInjection;

namespace TEMImage.Shared.Interfaces;

/// <summary>A feature adds its services to the program's container; found by reflection at start.</summary>
public interface IFeatureRegistration
{
    void RegisterFeature(IServiceCollection services);
}
