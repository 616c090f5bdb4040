/*
 * Reads a text station file of key=value lines into a StationFile, matching each line by its
 * starting key and decoding the value after the first '='. Any recognised line whose value can't
 * be decoded adds a warning, and the field still gets a fallback value. The result is success, a
 * warning that carries the filled object, or failure when an exception occurs. A separate method
 * scans only for the first LineNo line. The typed TryGetValueFromLine overloads build on the
 * string overload.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

/// <summary>
/// Reads station files.
/// </summary>
/// <param name="logger">Logger.</param>
public class ReadStationFileUseCase(ILogger<ReadStationFileUseCase> logger) : IReadStationFileUseCase
{
    private readonly ILogger<ReadStationFileUseCase> _logger = logger;

    /// <summary>
    /// Read the station file at the given location.
    /// </summary>
    /// <returns>The station file, or a failure if reading failed</returns>
    public async Task<Result<StationFile>> ReadStationFileAsync(string path, CancellationToken ct = default)
    {
        try
        {
            // A missing or unreadable path throws here and is turned into a Failure by the catch
            // below.
            using var reader = new StreamReader(path);

            List<string> warnings = [];
            var stationFile = new StationFile();
            while (await reader.ReadLineAsync(ct) is string line)
            {
                // Matching is by prefix, so "ProjectCode=x" would also count as Project. Lines
                // with no known key are skipped, and a repeated key overwrites the earlier value.
                if (line.StartsWith("Project"))
                {
                    if (!TryGetValueFromLine(line, out string project))
                        warnings.Add("Failed to decode Project from line: " + line);
                    // This assignment runs even after a failed decode, so a line without '='
                    // leaves ProjectName as an empty string.
                    stationFile.ProjectName = project;
                }
                else if (line.StartsWith("Heading"))
                {
                    // On failure Heading becomes 999; for example, "Heading = abc" gives a warning
                    // and Heading 999.
                    if (!TryGetValueFromLine(line, out double heading, 999))
                        warnings.Add("Failed to decode Heading from line: " + line);
                    stationFile.Heading = heading;
                }
                else if (line.StartsWith("Latitude"))
                {
                    if (!TryGetValueFromLine(line, out double latitude, 999))
                        warnings.Add("Failed to decode Latitude from line: " + line);
                    stationFile.Latitude = latitude;
                }
                else if (line.StartsWith("Longitude"))
                {
                    // Unlike Heading and Latitude, a failed Longitude falls back to 0.
                    if (!TryGetValueFromLine(line, out double longitude, 0))
                        warnings.Add("Failed to decode Longitude from line: " + line);
                    stationFile.Longitude = longitude;
                }
                else if (line.StartsWith("LineNo"))
                {
                    // A failed LineNo becomes -1, while a failed StationNo below becomes 0.
                    if (!TryGetValueFromLine(line, out int lineNumber, -1))
                        warnings.Add("Failed to decode LineNo from line: " + line);
                    stationFile.LineNumber = lineNumber;
                }
                else if (line.StartsWith("StationNo"))
                {
                    if (!TryGetValueFromLine(line, out int stationNumber, 0))
                        warnings.Add("Failed to decode StationNo from line: " + line);
                    stationFile.StationNumber = stationNumber;
                }
                else if (line.StartsWith("Notes"))
                {
                    if (!TryGetValueFromLine(line, out string notes))
                        warnings.Add("Failed to decode Notes from line: " + line);
                    stationFile.Notes = notes;
                }
            }

            // The caller still receives the partly decoded object, with one warning per line,
            // joined by newlines.
            if (warnings.Count > 0)
                return Result<StationFile>.Warning(string.Join('\n', warnings), stationFile);

            return Result<StationFile>.Success(stationFile);
        }
        catch (Exception ex)
        {
            // The exception is logged only at debug level; the caller gets just its message inside
            // the Failure.
            _logger.LogDebug(ex, "Reading station file {FilePath} failed", path);
            return Result<StationFile>.Failure("Failed to read station file with error: " + ex.Message);
        }
    }

    /// <summary>
    /// Whether the folder, or one below it, holds a station (.stn) file.
    /// </summary>
    public Task<bool> CheckForStationFiles(string path)
        => Task.FromResult(Directory.Exists(path)
            && Directory.EnumerateFiles(path, "*.stn", SearchOption.AllDirectories).Any());

    /// <summary>
    /// Returns the value of the first LineNo line only. It returns null when there is no such line,
    /// when that value doesn't parse, or when reading throws. In the same cases
    /// ReadStationFileAsync would store -1.
    /// </summary>
    public async Task<int?> GetLineNumberAsync(string path)
    {
        try
        {
            using var reader = new StreamReader(path);

            while (await reader.ReadLineAsync() is string line)
            {
                if (!line.StartsWith("LineNo"))
                    continue;

                // The default of 0 is never returned, because a failed parse goes to the null
                // branch.
                if (TryGetValueFromLine(line, out int lineNumber, 0))
                    return lineNumber;
                else
                    return null;
            }
        }
        catch (Exception ex)
        {
            // Read errors are logged as warnings and then fall through to return null.
            _logger.LogWarning(ex, "Could not read the line number from station file {FilePath}", path);
        }
        return null;
    }

    /// <summary>
    /// Uses the same split and trim as the string TryGetValueFromLine, but a missing '=' only shows
    /// up as an empty string.
    /// </summary>
    private string GetValueFromLine(string line)
    {
        var s = line.Split('=');
        if (s.Length < 2)
            return string.Empty;

        return s[1].Trim();
    }

    /// <summary>
    /// Only the piece between the first and second '=' is kept, so "Notes = a=b" yields "a".
    /// "Project=" yields an empty string and still returns true.
    /// </summary>
    private bool TryGetValueFromLine(string line, out string value)
    {
        var s = line.Split('=');
        if (s.Length < 2)
        {
            value = string.Empty;
            return false;
        }

        value = s[1].Trim();
        return true;
    }

    private bool TryGetValueFromLine(string line, out double value, double defaultValue = 0)
    {
        if (TryGetValueFromLine(line, out string v))
        {
            // Parsing uses the invariant culture with thousands separators allowed, so "1,234.5"
            // becomes 1234.5. An empty or non-numeric value gives the default and false.
            if (double.TryParse(v, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                return true;

            value = defaultValue;
            return false;
        }
        else
        {
            value = defaultValue;
            return false;
        }
    }

    private bool TryGetValueFromLine(string line, out int value, int defaultValue = 0)
    {
        if (TryGetValueFromLine(line, out string v))
        {
            // NumberStyles.Integer allows a sign and surrounding spaces but no decimal point, so
            // "3.0" fails and gives the default.
            if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return true;

            value = defaultValue;
            return false;
        }
        else
        {
            value = defaultValue;
            return false;
        }
    }
}
