using OxyPlot.Axes;

namespace TEMImager.Helper
{
    /// <summary>
    /// The latitude/longitude coordinate of the plot
    /// </summary>
    public struct LatLng
    {
        /// <summary>
        /// Plain mutable value type; no range check is applied to either coordinate.
        /// </summary>
        public double Lat { get; set; }

        public double Lng { get; set; }

        public LatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }
    }
}
