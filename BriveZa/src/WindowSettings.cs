/*
 * Holds a window's saved state, screen index and distance from each screen edge, in a shape for
 * Newtonsoft.Json. Every property is marked Required.Always, so deserializing JSON that leaves any
 * of them out throws rather than falling back to a default.
 */
using Avalonia.Controls;

using Newtonsoft.Json;

namespace BriveZa
{
    public class WindowSettings
    {
        [JsonProperty(Required = Required.Always)]
        public WindowState WindowState { get; set; }

        [JsonProperty(Required = Required.Always)]
        public WindowRelativeToScreenInfo WindowRelativeToScreenInfo { get; set; }

        [JsonProperty(Required = Required.Always)]
        public int ScreenIndex { get; set; }
    }

    /// <summary>
    /// Stores the screen's width and height alongside the window's four edge distances.
    /// </summary>
    public class WindowRelativeToScreenInfo
    {
        [JsonProperty(Required = Required.Always)]
        public double ScreenWidth { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double ScreenHeight { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double DistanceToRight { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double DistanceToLeft { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double DistanceToBottom { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double DistanceToTop { get; set; }
    }
}
