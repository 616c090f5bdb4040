namespace TEMImage.Shared.Interfaces;

/// <summary>Reads theme resources of the running application.</summary>
public interface IResourceResolver
{
    bool TryGetResource(string key, out object value);
    double GetDouble(string key, double? fallback = null);
    bool TryGetDouble(string key, out double value);
}
