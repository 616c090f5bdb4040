using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Entities
{
    /// <summary>
    /// Represents a single measurement/station result prepared for export,
    /// containing spatial, timing, and moment-specific data.
    /// </summary>
    public record ExportData
    {
        /// <summary>
        /// Exact date and time the measurement was taken.
        /// </summary>
        public required DateTime TimeStamp { get; set; }

        /// <summary>
        /// Line number of the profile in which the station exists.
        /// </summary>
        public required int LineNumber { get; set; }

        /// <summary>
        /// Station number of the current data.
        /// If the ExportData is at a SurveyPoint this is <see langword="null"/>.
        /// </summary>
        public int? StationId { get; set; }

        /// <summary>
        /// Latitude of the current data.
        /// </summary>
        public required double Latitude { get; set; }

        /// <summary>
        /// Longitude of the current data.
        /// </summary>
        public required double Longitude { get; set; }

        /// <summary>
        /// Elevation of the current data.
        /// </summary>
        public required double Elevation { get; set; }

        /// <summary>
        /// Current in amps sent through the TX loop.
        /// </summary>
        public required double Current { get; set; }

        /// <summary>
        /// Specifies whether the current data represents Low-Moment or High-Moment measurements.
        /// </summary>
        public required MomentType Moment { get; set; }

        /// <summary>
        /// Containers for moment-specific data.
        /// Generally only one is populated depending on <see cref="Moment"/>.
        /// </summary>
        public MomentData LowMomentData { get; set; }
        /// <summary>
        /// Either container may be null. Callers should go through GetData or check Moment.
        /// </summary>
        public MomentData HighMomentData { get; set; }

        #region Helpers

        /// <summary>
        /// Returns the <see cref="MomentData"/> of choice, or the available one
        /// if no moment type is given.
        /// </summary>
        /// <param name="momentType"> low or high moment type.</param>
        public MomentData GetData(MomentType? momentType = default)
        {
            // When a moment is given, that container is returned even if it is null. No fallback
            // is made to the other moment.
            if (momentType != null)
            {
                if (momentType == MomentType.Low)
                    return LowMomentData;

                return HighMomentData;
            }

            // With no moment given, low moment data wins when both are present. The result can be
            // null if neither is set.
            if (LowMomentData != null)
                return LowMomentData;

            return HighMomentData;
        }

        #endregion
    }
}
