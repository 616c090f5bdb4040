namespace TEMImage.Features.Export.Domain.Entities
{
    /// <summary>
    /// Represents a container of data for a specified moment
    /// from <see cref="ExportData"/>.
    /// </summary>
    public record MomentData
    {
        /// <summary>
        /// Stacked averages of the current data.
        /// </summary>
        public required float[] Data { get; set; }

        /// <summary>
        /// Std deviations of the stacked averages.
        /// </summary>
        public float[] Std { get; set; }
    }
}
