/*
 * Turns a text line file into Line entities by pairing "! Start" and "! End" marker rows, and
 * records every problem found along the way. ValidateLineFile reads the whole file and returns the
 * lines only if no issue was found; otherwise it returns the list of issue messages.
 * SaveLinesToDatabase hands a list of lines to the repository as given, so it depends on
 * ValidateLineFile having run first to get valid lines.
 */
using System.Globalization;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

/// <inheritdoc/>
public class ImportLineFileUseCase : IImportLineFileUseCase
{
    private IFileAndRawDataRepository _fileRepository;

    /// <summary>
    /// With the invariant culture, latitude and longitude always use a dot as the decimal
    /// separator, so "55.5" parses as 55.5 on any machine locale.
    /// </summary>
    private IFormatProvider _provider = CultureInfo.InvariantCulture;

    /// <summary>
    /// Instantiates a new instance of the <see cref="ImportLineFileUseCase"/> class.
    /// </summary>
    /// <param name="fileRepository">The repository for files and raw data.</param>
    public ImportLineFileUseCase(IFileAndRawDataRepository fileRepository)
    {
        _fileRepository = fileRepository;
    }

    /// <inheritdoc/>
    public Result<IReadOnlyList<Line>, List<string>> ValidateLineFile(string path)
    {
        var lines = new List<Line>();
        var issues = new List<string>();

        // A null value means no line is open. A Start row opens one, and an End row closes it.
        Line currentLine = null!;

        // This is a one-based row counter that the issue messages use to point at the row.
        var lineNumber = 0;
        foreach (string row in File.ReadLines(path))
        {
            lineNumber++;

            // The marker is matched anywhere in the row, and rows with neither marker are ignored.
            if (row.Contains("! Start"))
            {
                // A second Start while a line is open records an issue, but parsing goes on. The
                // new Start replaces the open line, so the earlier one is never added.
                if (currentLine != null)
                {
                    // There's a new line before the current one ends
                    issues.Add($"Unexpected Start line at {lineNumber}, expected End line.");
                }
                var rowValues = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // At least seven tokens are needed, although only the first five are read: date,
                // time, line number, latitude and longitude.
                if (rowValues.Length < 7)
                {
                    issues.Add($"Too few values on line {lineNumber}");
                    continue;
                }
                // The date and time token pair must match "dd-MM-yyyy HH:mm:ss" exactly. The
                // AssumeUniversal and AdjustToUniversal styles keep the value as UTC.
                if (!DateTime.TryParseExact($"{rowValues[0]} {rowValues[1]}", "dd-MM-yyyy HH:mm:ss", _provider, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
                {
                    issues.Add($"Failed to parse date time on line {lineNumber}");
                    continue;
                }
                if (!int.TryParse(rowValues[2], out var id))
                {
                    issues.Add($"Failed to parse line number on line {lineNumber}");
                    continue;
                }
                if (!double.TryParse(rowValues[3], _provider, out var lat))
                {
                    issues.Add($"Failed to parse latitude on line {lineNumber}");
                    continue;
                }
                if (!double.TryParse(rowValues[4], _provider, out var lon))
                {
                    issues.Add($"Failed to parse longitude on line {lineNumber}");
                    continue;
                }
                currentLine = new Line()
                {
                    StartTime = time,
                    LineNumber = id,
                    StartLatitude = lat,
                    StartLongitude = lon
                };
            }
            else if (row.Contains("! End"))
            {
                // End rows are tokenised and parsed with the same rules as Start rows.
                var rowValues = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (rowValues.Length < 7)
                {
                    issues.Add($"Too few values on line {lineNumber}");
                    continue;
                }
                if (!DateTime.TryParseExact($"{rowValues[0]} {rowValues[1]}", "dd-MM-yyyy HH:mm:ss", _provider, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
                {
                    issues.Add($"Failed to parse date time on line {lineNumber}");
                    continue;
                }
                if (!int.TryParse(rowValues[2], out var id))
                {
                    issues.Add($"Failed to parse line number on line {lineNumber}");
                    continue;
                }
                if (!double.TryParse(rowValues[3], _provider, out var lat))
                {
                    issues.Add($"Failed to parse latitude on line {lineNumber}");
                    continue;
                }
                if (!double.TryParse(rowValues[4], _provider, out var lon))
                {
                    issues.Add($"Failed to parse longitude on line {lineNumber}");
                    continue;
                }
                // This check comes after field parsing, so a malformed End row with no open line
                // reports only the parse issue.
                if (currentLine == null)
                {
                    issues.Add($"Expected Start Line to occured before end line {lineNumber}");
                    continue;
                }
                // A mismatched number is recorded, but the open line is still closed with the End
                // values and added.
                if (currentLine.LineNumber != id)
                {
                    issues.Add($"End line number does not match with start line number {lineNumber}");
                }
                currentLine.EndTime = time;
                currentLine.EndLatitude = lat;
                currentLine.EndLongitude = lon;
                lines.Add(currentLine);

                // Clearing the open line keeps the next Start from being reported as unexpected.
                currentLine = null!;
            }
        }

        // A Start left open at the end of the file never reaches the list, and it is reported by
        // its line number.
        if (currentLine != null)
        {
            issues.Add($"Missing End line for line {currentLine.LineNumber}");
        }

        // Any issue fails the whole file, and even lines that parsed cleanly are not returned.
        if (issues.Count > 0)
        {
            return Result<IReadOnlyList<Line>, List<string>>.Failure(issues);
        }

        return Result<IReadOnlyList<Line>, List<string>>.Success(lines);
    }

    /// <inheritdoc/>
    public Task SaveLinesToDatabase(IReadOnlyList<Line> lines, long projectId)
    {
        // No checks happen here. The lines and the project id go straight to the repository.
        return _fileRepository.InsertLines(lines, projectId);
    }
}
