/*
 * Groups imported STEM data by project name and line number, and defines two data holders. Project
 * names are trimmed and upper-cased into keys, so blank names collapse to an empty key, while the
 * display name falls back to a fixed label instead. A line key joins a project key and an
 * invariant-culture number with a pipe. The two classes hold a parsed STB header with its
 * datastacks, and the outcome of parsing a line file.
 */
using Mapsui.Utilities;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using OxyPlot.Legends;
using STBReaderNET;
using static STBReaderNET.STB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace TEMImager
{
    internal static class StemImportProjectGroupingHelper
    {
        internal const string UnnamedProjectDisplayName = "Unnamed STN project";

        /// <summary>
        /// Keys compare case-insensitively: " abc " and "ABC" both yield "ABC", while null or
        /// whitespace yields an empty string.
        /// </summary>
        internal static string NormalizeProjectKey(string? projectName)
        {
            string normalized = projectName?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(normalized)
                ? string.Empty
                : normalized.ToUpperInvariant();
        }

        internal static string GetProjectDisplayName(string? projectName)
        {
            string normalized = projectName?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(normalized)
                ? UnnamedProjectDisplayName
                : normalized;
        }

        /// <summary>
        /// Accepts a name or an existing key, since normalizing a key again leaves it unchanged;
        /// ("abc", 3) gives "ABC|3".
        /// </summary>
        internal static string BuildProjectLineKey(string? projectNameOrKey, int lineNumber)
        {
            return $"{NormalizeProjectKey(projectNameOrKey)}|{lineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Numbers are deduplicated and sorted before truncating; [5, 2, 5, 9] with maxItems 2
        /// gives "2, 5, ...".
        /// </summary>
        internal static string FormatLineNumbers(IEnumerable<int> lineNumbers, int maxItems = 8)
        {
            List<int> distinctNumbers = lineNumbers
                .Distinct()
                .OrderBy(lineNumber => lineNumber)
                .ToList();

            if (distinctNumbers.Count == 0)
            {
                return "none";
            }

            string formatted = string.Join(", ", distinctNumbers.Take(maxItems));
            if (distinctNumbers.Count > maxItems)
            {
                formatted += ", ...";
            }

            return formatted;
        }
    }
    public class MaterializedSTBData
    {
        /// <summary>
        /// Header stays null until a caller assigns it; null! only silences the nullability
        /// warning.
        /// </summary>
        public STBReaderNET.STB.Header Header { get; set; } = null!;
        public List<Datastack> MaterializedDatastacks { get; set; } = new List<Datastack>();
    }
    public class LineFileParseResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public List<LineSegment> ValidSegments { get; set; } = new List<LineSegment>();
        public List<string> SkippedLines { get; set; } = new List<string>();
    }
}
