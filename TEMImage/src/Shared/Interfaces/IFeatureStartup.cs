namespace TEMImage.Shared.Interfaces;

/// <summary>
/// A feature service that sets itself up when it is created; the application creates every
/// registered one once at start.
/// </summary>
public interface IFeatureStartup
{
}
