using System;
using NetTopologySuite.Geometries;

namespace TEMImager.Services
{
    /// <summary>
    /// Project summary information structure
    /// </summary>
    public class ProjectInfo
    {
        /// <summary>
        /// Project name
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;

        /// <summary>
        /// Database file path
        /// </summary>
        public string DbPath { get; set; } = string.Empty;

        /// <summary>
        /// Total number of raw data stations
        /// </summary>
        public int TotalRawDataStations { get; set; }

        /// <summary>
        /// Project creation date
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Last modified date
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Total count of LM measurements
        /// </summary>
        public int TotalLMMeasurements { get; set; }

        /// <summary>
        /// Total count of HM measurements
        /// </summary>
        public int TotalHMMeasurements { get; set; }

        /// <summary>
        /// Total count of station stacked data
        /// </summary>
        public int TotalStationStackData { get; set; }

        /// <summary>
        /// Total raw measurements (LM + HM combined) - calculated property
        /// </summary>
        public int TotalRawMeasurements => TotalLMMeasurements + TotalHMMeasurements;

        /// <summary>
        /// Total count of Rx/Tx specifications
        /// </summary>
        public int TotalRxTxSpecs { get; set; }

        /// <summary>
        /// Earliest measurement timestamp (survey start)
        /// </summary>
        public DateTime? EarliestMeasurement { get; set; }

        /// <summary>
        /// Latest measurement timestamp (survey end)
        /// </summary>
        public DateTime? LatestMeasurement { get; set; }

        /// <summary>
        /// Survey duration (calculated from start to end)
        /// </summary>
        public TimeSpan? SurveyDuration
        {
            // Computed on every read from the two timestamps, so it always tracks their latest
            // values and never needs to be set.
            get
            {
                // Example: start 09:00 and end 17:30 on the same day give a duration of 8 hours 30
                // minutes.
                if (EarliestMeasurement.HasValue && LatestMeasurement.HasValue)
                {
                    // Plain subtraction with no ordering check, so if LatestMeasurement is set
                    // earlier than EarliestMeasurement the span comes out negative. Both values
                    // are subtracted as stored, without converting their DateTimeKind, so they
                    // must share the same kind for the result to be meaningful.
                    return LatestMeasurement.Value - EarliestMeasurement.Value;
                }
                // Null whenever either bound is missing, so a survey with no measurements, or with
                // only one end recorded, reports no duration rather than zero.
                return null;
            }
        }

        /// <summary>
        /// Number of data lines
        /// </summary>
        public int TotalLineNumbers { get; set; }

        /// <summary>
        /// Instrument type (e.g., TEM, GPR, Magnetometer, etc.)
        /// </summary>
        public string InstrumentType { get; set; } = string.Empty;

        /// <summary>
        /// Project description/notes
        /// </summary>
        public string ProjectDescription { get; set; } = string.Empty;

        /// <summary>
        /// Survey area or location description
        /// </summary>
        public string SurveyArea { get; set; } = string.Empty;
    }
}
