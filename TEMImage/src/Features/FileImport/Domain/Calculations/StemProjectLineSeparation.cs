/*
 * Analyze groups stations by normalised project name in sort-key order, collecting each project's
 * distinct line numbers. It then finds numbers used by more than one project and numbers already
 * in the existing set. If neither kind of overlap is found it returns the empty plan. Otherwise it
 * builds a remap that gives every incoming project line a consecutive number. Resolve and
 * DescribeRemap read that remap back, using the same name normalisation as the keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TEMImage.Features.FileImport.Domain.Calculations;

/// <summary>
/// Keeps incoming STEM projects apart when their line numbers collide, either
/// with each other or with line numbers already in the database. In that case
/// every incoming project line is moved to a fresh number above the highest
/// existing one, and the resulting plan asks the user for approval.
/// </summary>
public static class StemProjectLineSeparation
{
    /// <summary>
    /// Lists longer than this show their first eight numbers followed by ", ...".
    /// </summary>
    private const int MaxListedLineNumbers = 8;

    public readonly record struct IncomingStation(
        string SortKey,
        string ProjectName,
        int LineNumber);

    public sealed record IncomingProject(
        string ProjectName,
        IReadOnlyList<int> LineNumbers)
    {
        public string LineNumbersText => FormatLineNumbers(LineNumbers);
    }

    public sealed record SeparationPlan(
        bool ShouldPrompt,
        IReadOnlyList<int> SharedLineNumbers,
        IReadOnlyList<int> OverlappingExistingLineNumbers,
        IReadOnlyList<IncomingProject> Projects,
        IReadOnlyDictionary<(string Project, int LineNumber), int> LineRemap)
    {
        /// <summary>
        /// Returned when nothing collides; its empty remap makes Resolve give back the number it
        /// was passed.
        /// </summary>
        public static SeparationPlan None { get; } = new(
            false,
            [],
            [],
            [],
            new Dictionary<(string Project, int LineNumber), int>());

        public string SharedLineNumbersText => FormatLineNumbers(SharedLineNumbers);

        public string OverlappingExistingLineNumbersText =>
            FormatLineNumbers(OverlappingExistingLineNumbers);

        public bool HasIncomingOverlap => SharedLineNumbers.Count > 0;

        public bool HasExistingOverlap => OverlappingExistingLineNumbers.Count > 0;

        public int Resolve(string projectName, int lineNumber)
        {
            // The name is normalised the same way as the remap keys, so " alpha " and "ALPHA" find
            // the same entry; pairs not in the map keep their number.
            return LineRemap.TryGetValue((Normalise(projectName), lineNumber), out var remapped)
                ? remapped
                : lineNumber;
        }
    }

    public static SeparationPlan Analyze(
        IEnumerable<IncomingStation> stations,
        IEnumerable<int>? existingLineNumbers = null)
    {
        ArgumentNullException.ThrowIfNull(stations);

        // Sort-key order decides which project is met first, which fixes projectOrder, the display
        // name kept for each key and the order in which new numbers are handed out.
        var orderedStations = stations
            .OrderBy(s => s.SortKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var lineNumbersByProject =
            new Dictionary<string, SortedSet<int>>(StringComparer.Ordinal);
        var projectOrder = new List<string>();
        var displayNames = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var incoming in orderedStations)
        {
            var key = Normalise(incoming.ProjectName);
            if (!lineNumbersByProject.TryGetValue(key, out var lines))
            {
                lines = [];
                lineNumbersByProject[key] = lines;
                projectOrder.Add(key);
                // The first spelling met in sort order becomes the display name for every station
                // sharing this key.
                displayNames[key] = incoming.ProjectName;
            }

            // The SortedSet drops repeats of a line within one project and keeps its numbers
            // ascending.
            lines.Add(incoming.LineNumber);
        }

        var projects = projectOrder
            .Select(key => new IncomingProject(displayNames[key], lineNumbersByProject[key].ToList()))
            .ToList();
        // Each project's set holds a number only once, so a count above one means at least two
        // projects use that number.
        var sharedLineNumbers = lineNumbersByProject
            .SelectMany(entry => entry.Value)
            .GroupBy(number => number)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .OrderBy(number => number)
            .ToList();
        var existing = (existingLineNumbers?.Distinct().ToList()) ?? [];
        var existingSet = existing.ToHashSet();
        var overlappingExisting = lineNumbersByProject
            .SelectMany(entry => entry.Value)
            .Distinct()
            .Where(existingSet.Contains)
            .OrderBy(number => number)
            .ToList();

        if (sharedLineNumbers.Count == 0 && overlappingExisting.Count == 0)
        {
            return SeparationPlan.None;
        }

        // Example: existing {3, 7} with A {1, 3} then B {3} gives nextStart 8, so A 1->8, A 3->9,
        // B 3->10; with no existing numbers, counting starts at 1.
        var nextStart = existing.Count > 0 ? existing.Max() + 1 : 1;
        var lineRemap = new Dictionary<(string Project, int LineNumber), int>();
        // Every line of every project is renumbered, not only the colliding ones, walking projects
        // in first-seen order and each project's lines in ascending order.
        foreach (var key in projectOrder)
        {
            foreach (var number in lineNumbersByProject[key])
            {
                lineRemap[(key, number)] = nextStart++;
            }
        }

        return new SeparationPlan(
            true,
            sharedLineNumbers,
            overlappingExisting,
            projects,
            lineRemap);
    }

    public static IReadOnlyList<string> DescribeRemap(SeparationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        return plan.Projects
            .Select(project =>
            {
                var after = project.LineNumbers
                    .Select(number => plan.Resolve(project.ProjectName, number))
                    .ToList();
                return $"{project.ProjectName}: {FormatLineNumbers(project.LineNumbers)} -> {FormatLineNumbers(after)}";
            })
            .ToList();
    }

    private static string FormatLineNumbers(IReadOnlyList<int> lineNumbers)
    {
        if (lineNumbers.Count == 0)
        {
            return string.Empty;
        }

        var listed = string.Join(", ", lineNumbers.Take(MaxListedLineNumbers));
        return lineNumbers.Count > MaxListedLineNumbers ? listed + ", ..." : listed;
    }

    private static string Normalise(string projectName)
    {
        // A null name becomes an empty string, so null and blank names fall into the same group.
        return (projectName ?? string.Empty).Trim().ToUpperInvariant();
    }
}
