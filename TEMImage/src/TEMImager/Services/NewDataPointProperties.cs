using System;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Windows.Controls;

namespace TEMImager.Services
{
    /// <summary>
    /// New data point properties structure
    /// </summary>
    public class NewDataPointProperties
    {
        /// <summary>
        /// Channel identifier
        /// </summary>
        public string Channel { get; set; } = string.Empty;
        /// <summary>
        /// Survey line number for data subset classification
        /// </summary>
        public int LineNumber { get; set; }
        /// <summary>
        /// Station data index
        /// </summary>
        public long StationDataIndex { get; set; }
        /// <summary>
        /// Raw time gate index within individual measurement sequences
        /// </summary>
        public int GateIndex { get; set; }
        /// <summary>
        /// Whether the point comes from raw data
        /// </summary>
        public bool IsRawData { get; set; }
        /// <summary>
        /// Raw data index
        /// </summary>
        public long RawDataIndex { get; set; }
        /// <summary>
        /// Measurement date and time
        /// </summary>
        public DateTime? Timestamp { get; set; }
    }
}
