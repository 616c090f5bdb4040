/*
 * Holds a project's name, paths, lines and station data, and looks up which lines include a given
 * station.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;








namespace TEMImager
{
    public class Project
    {
        public string? ProjectName { get; set; }
        /// <summary>
        /// Alias for ProjectPath; both names share one stored value.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] // Prevent Newtonsoft from acknowledging this property
        [System.Text.Json.Serialization.JsonIgnore]     // Prevent System.Text.Json from acknowledging this property
        public string Projectpath { get { return ProjectPath ; } set { ProjectPath = value;  } }
        public string? ProjectPath { get; set; }
        public string? DbPath { get; set; }
        public List<Line> Lines { get; set; } = new List<Line>();
        public List<StationData> StationDataList { get; set; } = new List<StationData>();
        /// <summary>
        /// The Where query is lazy: it runs when enumerated, sees Lines as they are then, and
        /// yields nothing if no line lists the id.
        /// </summary>
        public IEnumerable<Line> GetLinesForStation(int stationId)
        {
            return Lines.Where(line => line.StationIds.Contains(stationId));
        }
    }
}
