/*
 * Groups a line number, its station ids and x coordinates, and its inversion results;
 * Project.GetLinesForStation finds lines by searching StationIds.
 */
using System.Collections.Generic;

namespace TEMImager
{
    public class Line
    {
        public int LineNumber { get; set; }
        public int CurrentInversionDisplayNumber { get; set; }

        public List<int> StationIds { get; set; } = new List<int>();
        public List<double> StationId_Xcoordinate { get; set; } = new List<double>();


        // Each Line can hold multiple InversionResult objects
        public List<InversionResult> InversionList { get; set; } = new List<InversionResult>();

        /// <summary>
        /// Nullable, so it can stay unset.
        /// </summary>
        public int? FinalModelInversionIndex { get; set; }
    }
}
