/*
 * Keeps the last map provider name and URL and raises ProviderChanged on each Set; Current is
 * assigned first, so handlers read the new value.
 */
using System;

namespace TEMImager.Helper
{
    public static class MapProviderBus
    {
        public static event Action<string, string>? ProviderChanged;

        public static (string Name, string Url)? Current { get; private set; }

        public static void Set(string name, string url)
        {
            Current = (name, url);
            try { ProviderChanged?.Invoke(name, url); } catch { /* ignore observer errors */ }
        }
    }
}
