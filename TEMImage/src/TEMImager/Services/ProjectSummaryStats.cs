/*
 * Plain data holders for summary figures: counts for a whole project and for one survey line, each
 * with an optional DateRange whose Duration comes from its two dates.
 */
using System;

namespace TEMImager.Services
{
    /// <summary>
    /// Project summary statistics.
    /// </summary>
    public class ProjectSummaryStats
    {
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;
        public int TotalSurveyLines { get; set; }
        public int TotalRawMeasurements { get; set; }
        public int TotalStationMeasurements { get; set; }
        public int TotalRxTxSpecs { get; set; }
        public int TotalInversionModels { get; set; }
        public int UniqueStations { get; set; }
        public int LMChannelCount { get; set; }
        public int HMChannelCount { get; set; }
        /// <summary>
        /// Null until assigned, so readers must check it before use.
        /// </summary>
        public DateRange? DateRange { get; set; }
        public bool IsDataLoaded { get; set; }
        public bool HasUnsavedChanges { get; set; }
    }

    /// <summary>
    /// Survey line summary statistics.
    /// </summary>
    public class LineSummaryStats
    {
        public int LineNumber { get; set; }
        public SurveyLine? SurveyLine { get; set; }
        public int RawMeasurementCount { get; set; }
        public int StationMeasurementCount { get; set; }
        public int InversionModelCount { get; set; }
        public int UniqueStations { get; set; }
        public int LMChannelCount { get; set; }
        public int HMChannelCount { get; set; }
        public DateRange? DateRange { get; set; }
    }

    /// <summary>
    /// Date/time range helper.
    /// </summary>
    public class DateRange
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Computed on each read, so it follows later changes to either date; 08:00 to 10:30 gives
        /// 2 hours 30 minutes, and an EndDate before StartDate gives a negative span.
        /// </summary>
        public TimeSpan Duration => EndDate - StartDate;
    }
}
