/*
 * Imports continuous TEM soundings from every .stb file under a directory into the loaded project,
 * then stacks them into stations. The flow first reloads project state and screens files, dropping
 * TEM2Go _Tx/_Rx files by name and TTEM Rx- or Tx-only files by header flag. It validates the
 * instrument type, and for TTEM the Tx-loop geometry, on every readable file. Line windows come
 * from the line file, with overlapping lines remapped or filtered, or are generated in 5-minute
 * blocks. GPS fixes are converted to UTM in a pinned zone, position-corrected per file and sorted
 * by time. Stacks become moment-normalized RawStackData, are grouped per line into time bins,
 * stacked in parallel into StationStackData, and saved between StartImportTracking and
 * StopImportTracking so only new records reach the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using STBReaderNET.STB;
using STBReaderNET.Protocol;
using TEMImager.Services;
using Newtonsoft.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TEMImage_Beta.Processing;



namespace TEMImager.DataImport
{
    /// <summary>
    /// Imports continuous TEM raw data from .stb files into the project
    /// </summary>
    public class RawDataImporter
    {
        private readonly TEMDataBaseService _db;
        /// <summary>
        /// Project service that holds the in-memory StationStackData, RawStackData and SurveyLines
        /// collections; the import reads existing line numbers from it, stores RxTxSpecs through it
        /// and adds and saves the results through it.
        /// </summary>
        private readonly TEMProjectService _project;

        /// <summary>
        /// Tolerance (seconds) added before/after each segment window when assigning datastacks to lines.
        /// Covers GPS vs stack-end timestamp mismatch at line boundaries.
        /// </summary>
        private const double LineTimeToleranceSeconds = 0.5;

        // Normalize external DateTimes to UTC for consistent comparisons
        private static DateTime AsUtc(DateTime dt)
        {
            // The Kind is relabeled, not converted: a Local 10:00 stays 10:00 and becomes 10:00
            // UTC, so the clock value is never shifted by the machine's time zone.
            if (dt.Kind == DateTimeKind.Utc) return dt;
            // Treat Unspecified/Local as UTC
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }

        /// <summary>
        /// Rewrites StartTime and EndTime on the existing LineSegment objects in place, so any
        /// other holder of the same objects, such as the caller's lineFileResult when no copies
        /// were made, sees the relabeled times as well.
        /// </summary>
        private static void NormalizeSegmentsToUtc(List<LineSegment> segments)
        {
            // A null list is accepted and ignored, which lets callers pass segmentsToUse before it
            // is known whether a line file was supplied.
            if (segments == null) return;
            foreach (var s in segments)
            {
                s.StartTime = AsUtc(s.StartTime);
                s.EndTime = AsUtc(s.EndTime);
            }
        }

        /// <summary>
        /// Stores both services without null checks; every later step of the import dereferences
        /// _project, so a null project fails on first use.
        /// </summary>
        public RawDataImporter(TEMDataBaseService db, TEMProjectService project)
        {
            _db = db;
            _project = project;
        }
        /// <summary>
        /// Import TEM data from a directory containing STB files
        /// </summary>
        /// <param name="dataDirectory">Directory containing STB files</param>
        /// <param name="projectName">Target project name</param>
        /// <param name="lineFileResult">Optional line file parsing result for segment-based import</param>
        /// <param name="exportLagCsv">Not used by the import</param>
        /// <param name="progress"> progress updater for progress bar</param> 
        /// <param name="dataType">Type of data being imported (e.g., TEM2Go, TTEM); used to validate instrument type</param>
        /// <param name="renumberConflictingLines">Renumber all line file lines to start after the current maximum line number</param>
        /// <returns>Tuple containing (1) status string, (2) count of raw soundings imported, 
        /// (3) station soundings saved to db, (4) a hash set of line numbers imported, 
        /// (5) warnings about skipped files </returns>
        public async Task<(string Status, int RawSoundings, int StationSoundings, HashSet<int> LinesImported, List<string> Warnings)> ImportContinousTEMDataAsync(string dataDirectory, string projectName, LineFileParseResult lineFileResult = null, bool exportLagCsv = false, IProgress<(int pct, string message)> progress = null, ImportDataDialog.DataType dataType = ImportDataDialog.DataType.TEM2Go, bool renumberConflictingLines = false)
        {
            // An empty, whitespace or missing path returns at once with zero counts and empty
            // collections, before any project state is touched.
            if (string.IsNullOrWhiteSpace(dataDirectory) || !Directory.Exists(dataDirectory))
            {
                return ("Data directory not found: " + dataDirectory, 0, 0, new HashSet<int>(), new List<string>());
            }

            // A failure to load the project is only traced, and the import continues on whatever
            // data the project already holds. Duplicate-line checks and the next free line number
            // then rest on that state.
            try
            {
                // Load existing project data if not already loaded
                if (!_project.IsDataLoaded)
                {
                    Trace.WriteLine("LOADING EXISTING DATA: Project data not loaded - loading for duplicate detection");
                    // Both branches call LoadProjectDataAsync, so existing stations, raw stacks
                    // and survey lines are always read fresh before overlap detection and line
                    // numbering.
                    await _project.LoadProjectDataAsync(projectName);
                }
                else
                {
                    // REFRESH: Always reload to ensure we have current database state
                    Trace.WriteLine("REFRESHING EXISTING DATA: Force refreshing project data for duplicate detection");
                    await _project.LoadProjectDataAsync(projectName);
                }

                Trace.WriteLine($"EXISTING: {_project.StationStackData.Count} stations, {_project.RawStackData.Count} raw, {_project.SurveyLines.Count} survey lines");
                progress?.Report((30, $"Loaded existing data: {_project.StationStackData.Count} stations"));
            }
            catch (Exception dbEx)
            {
                Trace.WriteLine("WARNING: Failed to load/refresh existing project data: " + dbEx.Message);
            }

            // The search is recursive and sorted case-insensitively by full path, so the read
            // order, and with it the first accepted header and the first pinned UTM zone, is
            // deterministic for a given folder.
            var files = Directory.EnumerateFiles(dataDirectory, "*.stb", SearchOption.AllDirectories)
                                 .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                 .ToList();
            progress?.Report((33, $"Found {files.Count} STB files"));

            // Returns before any header is read; the warnings list here is new and empty.
            if (!files.Any())
                return ("No STB files found in " + dataDirectory, 0, 0, new HashSet<int>(), new List<string>());

            // First pass: read all headers and validate them before processing
            bool isTem2GoImport = dataType == ImportDataDialog.DataType.TEM2Go;
            // One entry per accepted file: its parsed header, the SHA-256 signature used to share
            // specs between identical headers, the header JSON stored with the spec, and its
            // datastacks.
            var all = new List<(Header Header, string HeaderSignature, string HeaderJson, List<Datastack> Stacks)>();
            var skipped = new List<string>();

            // skipped collects per-file rejection reasons, and warnings collects messages returned
            // to the caller; skipped entries are copied into warnings with a prefix by
            // AddSkippedFileWarnings.
            var warnings = new List<string>();
            // Starts as every found file; only the TEM2Go branch narrows it, and TTEM files are
            // screened later from their headers.
            var candidateFiles = new List<string>(files);
            // TEM2Go files are judged by name suffix alone before anything is read, so a file
            // named ..._Tx.stb or ..._Rx.stb is rejected whatever its header contains.
            if (isTem2GoImport)
            {
                // TEM 2 GO: reject _Tx/_Rx unmerged files BEFORE reading headers
                var mergedCandidates = new List<string>();
                var txUnmerged = new List<string>();
                var rxUnmerged = new List<string>();
                foreach (var file in files)
                {
                    var fn = Path.GetFileName(file);
                    if (IsTem2GoTxUnmerged(fn))
                    {
                        txUnmerged.Add(file);
                        skipped.Add($"{fn} (Rejected TEM2Go unmerged file: _Tx files are not imported)");
                    }
                    else if (IsTem2GoRxUnmerged(fn))
                    {
                        rxUnmerged.Add(file);
                        skipped.Add($"{fn} (Rejected TEM2Go unmerged file: _Rx files are not imported)");
                    }
                    else
                    {
                        mergedCandidates.Add(file);
                    }
                }
                candidateFiles = mergedCandidates;

                // Reports base names that have both a _Tx and an _Rx file but no merged file of
                // the same base name. For example, L1_Tx.stb and L1_Rx.stb with no L1.stb gives
                // "L1"; a lone L2_Tx.stb is not reported.
                var missingTem2GoMergedBasenames = FindMissingTem2GoMergedBasenames(candidateFiles, txUnmerged, rxUnmerged);
                if (missingTem2GoMergedBasenames.Count > 0)
                {
                    warnings.Add($"TEM2Go import noticed _Tx/_Rx pairs without a merged .stb file for: {string.Join(", ", missingTem2GoMergedBasenames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))}. " 
                                + "Available merged files were imported, but these pairs are missing their merged file.");
                }

                // Everything found was an unmerged Tx/Rx file; the rejection reasons are passed
                // back as warnings together with the status.
                if (!candidateFiles.Any())
                {
                    AddSkippedFileWarnings(warnings, skipped);
                    return ("No merged TEM2Go STB files found. Only _Tx/_Rx unmerged files were found. Try re-exporting data from TEMdata Manager again.", 0, 0, new HashSet<int>(), warnings);
                }
            }

            // Track canonical header (for LineFile project metadata)
            Header canonicalHeader = null;
            // The canonical Tx-loop size is only set and compared on the TTEM path; TEM2Go files
            // are not checked for geometry consistency.
            bool haveCanonicalHm = false;
            (double X, double Y, double Z) canonicalHm = default;

            List<LineSegment> segmentsToUse = lineFileResult?.ValidSegments;

            // Determine if we have overlapping lines with existing data
            if (segmentsToUse != null && segmentsToUse.Count > 0)
            {
                // Get existing line numbers from database
                var existingLineNumbers = _project.SurveyLines.Select(sl => sl.LineNumber).ToHashSet();
                // The first free number after the project's highest line. For example, existing
                // lines {3, 7} give 8, and an empty project gives 1.
                var nextAvailableMerge = existingLineNumbers.Any() ? existingLineNumbers.Max() + 1 : 1;

                // Get line numbers from the line file being imported
                var segmentLineNumbers = segmentsToUse.Select(s => s.LineNumber).Distinct().OrderBy(x => x).ToList();

                // Check for overlaps
                var overlappingLines = segmentLineNumbers.Intersect(existingLineNumbers).OrderBy(x => x).ToList();

                // Auto-renumber lines to start after current max.
                // Apply BEFORE the nothing-new guard so a fully-overlapping file can
                // still be imported under the new sequential numbers.
                if (renumberConflictingLines)
                {
                    // Build a remap dictionary: lines get new sequential numbers (max+1, max+2, ...)
                    var remap = new Dictionary<int, int>();
                    foreach (var lineNum in segmentLineNumbers)
                    {
                        remap[lineNum] = nextAvailableMerge++;
                    }

                    // Builds new LineSegment objects rather than editing the parsed ones, so the
                    // caller's lineFileResult keeps its original numbers; the later UTC relabeling
                    // then only touches these copies.
                    segmentsToUse = segmentsToUse.Select(s => new LineSegment
                    {
                        LineNumber = remap[s.LineNumber],
                        StartTime = s.StartTime,
                        EndTime = s.EndTime,
                        StartLatitude = s.StartLatitude,
                        StartLongitude = s.StartLongitude,
                        EndLatitude = s.EndLatitude,
                        EndLongitude = s.EndLongitude,
                        IsValid = s.IsValid,
                        ErrorMessage = s.ErrorMessage
                    }).ToList();
                    // The full mapping is returned to the caller as a warning so users can relate
                    // new numbers back to the line file.
                    warnings.Add($"Line numbers remapped to ensure uniqueness: {string.Join(", ", remap.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}->{kv.Value}"))}");
                }
                else
                {
                    // Without renumbering, line numbers already in the project are dropped. For
                    // example, file lines {1, 2, 3} with existing {2} import only 1 and 3; if none
                    // are new the import stops here.
                    if (overlappingLines.Any())
                    {
                        // Filter to only import NEW line numbers (skip overlaps)
                        var newLineNumbers = segmentLineNumbers.Except(existingLineNumbers).ToList();

                        if (!newLineNumbers.Any())
                        {
                            // All lines already exist, nothing new to import
                            return ("No new lines to import. All line numbers from line file already exist.", 0, 0, new HashSet<int>(), new List<string>());
                        }

                        Trace.WriteLine($"OVERLAPPING LINES: {string.Join(", ", overlappingLines)} already exist - processing new lines only");
                        // Only segments of new lines remain, so stacks whose times fall in the
                        // dropped lines' windows later get -1 from AssignLineNumber and are
                        // excluded.
                        segmentsToUse = segmentsToUse.Where(s => newLineNumbers.Contains(s.LineNumber)).ToList();
                        Trace.WriteLine($"NEW LINES: Processing {string.Join(", ", newLineNumbers.OrderBy(x => x))}");
                    }
                }
            }

            // Normalize segment times to UTC (GPS-based) so comparisons and title bars are consistent
            NormalizeSegmentsToUtc(segmentsToUse);
            int filesRead = 0;

            foreach (var stb in candidateFiles)
            {
                // Passing null segments disables ReadStb's window filter, so every stack in the
                // file is returned; line assignment happens later. ReadStb has already moved each
                // GPSStart.Time forward by half a stack.
                var (isOk, header, segments, message) = ReadStb(stb, null);
                
                var filename = Path.GetFileName(stb);
                
                // Unreadable files, files without a header and files with zero stacks are skipped
                // with a reason rather than aborting the import.
                if(!isOk)
                {
                    skipped.Add($"{filename} ({message})");
                    continue;
                }
                
                if(header == null)
                {
                    skipped.Add($"{filename} (Header is null)");
                    continue;
                }
                
                // Validate instrument type before processing; uses data type funcions to determine type since dropdwn has explicit options 
                var instrumentType = header.InstrumentInfo?.InstrumentType?.Trim() ?? string.Empty;
                var expectedInstrumentType = dataType switch
                {
                    ImportDataDialog.DataType.TEM2Go => "tem2go",
                    ImportDataDialog.DataType.TTEM => "ttem",
                    _ => string.Empty
                };
                // Any data type other than TEM2Go or TTEM aborts the whole import on the first
                // readable file, with empty warnings.
                if (string.IsNullOrEmpty(expectedInstrumentType))
                {
                    progress?.Report((100, "Import aborted due to unsupported data type"));
                    return ($"unsupported data type: {dataType}", 0, 0, new HashSet<int>(), new List<string>());
                }

                // The match is a case-insensitive substring test, so for TTEM both "ttem" and
                // "floatem" types are accepted.
                var instrumentMatches = dataType switch
                {
                    ImportDataDialog.DataType.TEM2Go => IsTem2GoInstrument(instrumentType),
                    ImportDataDialog.DataType.TTEM => IstTEMInstrument(instrumentType),
                    _ => false
                };
                // A single file of the wrong instrument aborts the entire import instead of being
                // skipped, and the accumulated warnings are not returned.
                if (!instrumentMatches)
                {
                    progress?.Report((100, "Import aborted due to wrong instrument type"));
                    var value = string.IsNullOrWhiteSpace(instrumentType) ? "missing" : instrumentType;
                    return ($"wrong instrument type: {value} (expected {expectedInstrumentType})", 0, 0, new HashSet<int>(), new List<string>());
                }
                
                // TEM 2 GO: all remaining files at this point are merged — accept directly
                if (isTem2GoImport)
                {
                    // The first accepted file's header becomes canonical; it is the fallback
                    // source of default specs later.
                    if (canonicalHeader == null)
                    {
                        canonicalHeader = header;
                    }

                    // Only a warning: a merged TEM2Go file whose mean absolute HM current is below
                    // 0.3 A is still imported.
                    var avgHmCurrent = TryGetAverageHmCurrent(segments);
                    if (avgHmCurrent.HasValue && avgHmCurrent.Value < 0.3)
                    {
                        warnings.Add($"TEM2Go merged STB file {filename} has very low average HM current ({avgHmCurrent.Value.ToString("0.###", CultureInfo.InvariantCulture)} A, threshold 0.3 A). Possible reason: receiver-only data or the file was not merged with Tx data.");
                    }
                }
                else
                {
                    // TTEM: Skip Tx/Rx-only files AFTER validating instrument type; only process merged data
                    switch (header.TxRx)
                    {
                        case 'R': // Receiver only
                            skipped.Add($"{filename} (Rx only file , no Tx data found)");
                            continue;

                        case 'B': // Both (merged)
                            break;

                        default:
                            // Also check filename pattern for extra safety
                            if ((header.TxRx == 'T') && filename.Contains("_Tx"))
                            {
                                skipped.Add($"{filename} (Tx only file , no Rx data found)");
                                continue;
                            }
                            break;
                    }

                    // Validate geometry consistency across files
                    try
                    {
                        // The Tx-loop XY length of the first file that has one becomes the
                        // reference, and every later file must match it within 0.001 on X and Y.
                        // For example, 2.0×2.0 then 2.0005×2.0 passes, while 2.0×2.5 aborts the
                        // import.
                        var curHm = header?.RxTxSpecs?.TxLoop_XYLength;
                        if (!haveCanonicalHm && curHm is System.Numerics.Vector2 v0)
                        {
                            canonicalHm = (v0.X, v0.Y, 0);
                            haveCanonicalHm = true;
                        }
                        else if (haveCanonicalHm)
                        {
                            // Once a reference exists, a later file without a loop length also
                            // aborts the import.
                            if (!curHm.HasValue)
                            {
                                progress?.Report((100, "Import aborted: inconsistent Rx/Tx geometry across files"));
                                return ("Inconsistent data type found in folder", 0, 0, new HashSet<int>(), new List<string>());
                            }
                            var v = curHm.Value;
                            if (!Tolerance(canonicalHm, (v.X, v.Y, 0), 0.001))
                            {
                                progress?.Report((100, "Import aborted: inconsistent Rx/Tx geometry across files"));
                                return ("Inconsistent data type found in folder", 0, 0, new HashSet<int>(), new List<string>());
                            }
                        }
                    }
                    catch { }

                    if (canonicalHeader == null) canonicalHeader = header;
                }
                
                // Successfully read this file
                if (header != null)
                {
                    // Kept with nulls included for storage alongside the spec, while the signature
                    // below is hashed from a null-ignoring serialization, so the two strings can
                    // differ.
                    var headerJson = JsonConvert.SerializeObject(header, Formatting.None);
                    var headerSignature = ComputeHeaderSignature(header);
                    all.Add((header, headerSignature, headerJson, segments));
                }
                
                // Counts accepted files; rejected files reach a continue or return before this
                // point.
                filesRead++;
            }

            // Report skipped files with reasons
            if (skipped.Count > 0)
            {
                Trace.WriteLine($"WARNING: Skipped {skipped.Count} STB file(s): {string.Join("; ", skipped)}");
                AddSkippedFileWarnings(warnings, skipped);
                progress?.Report((35, $"Skipped {skipped.Count} STB file(s); see log"));
            }

            // Stack counts here include stacks without usable GPS, which are dropped in the next
            // phase.
            var totalStacks = all.Sum(g => g.Stacks?.Count ?? 0);
            Trace.WriteLine($"READ SUMMARY: Read {filesRead}/{candidateFiles.Count} importable STB files, total stacks={totalStacks}");
            progress?.Report((40, $"Read {filesRead} files ({totalStacks} stacks)"));
            // canonicalHeader is null only when no file was accepted.
            if (totalStacks == 0 || canonicalHeader == null)
            {
                return ("No valid datastacks found to import.", 0, 0, new HashSet<int>(), warnings);
            }

            // Convert GPS → UTM, compute RxTx distances, build RawStackData
            var converter = new LatLngUTMConverter("WGS 84");
            // Map each datastack to the signature of the header it came from
            var headerSignatureByDatastack = new Dictionary<Datastack, string>();
            // Converted specs per header signature; files with byte-identical header content share
            // one entry and one database row.
            var specsBySignature = new Dictionary<string, TEMImager.Services.RxTxSpecs>(StringComparer.Ordinal);
            var headerJsonBySignature = new Dictionary<string, string>(StringComparer.Ordinal);
            // The first spec converted; it serves stacks without a signature and station bins
            // without a usable spec id.
            TEMImager.Services.RxTxSpecs defaultSpecs = null;

            // Working row per stack: position in UTM and lat/lon, zone label, UTC timestamp and
            // altitude.
            var materialized = new List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ)>();
            int filesCorrected = 0;

            // Initialize sticky UTM zone for the import run if none is pinned yet
            if (!LatLngUTMConverter.PinnedZoneNumber.HasValue)
            {
                var referenceGps = all.SelectMany(a => a.Stacks ?? new List<Datastack>())
                                  .Select(ds => ds.GPSStart)
                                  .FirstOrDefault(g => g != null && g.Latitude != 0 && g.Longitude != 0);
                if (referenceGps != null)
                {
                    var zoneResult = converter.convertLatLngToUtm(referenceGps.Latitude, referenceGps.Longitude);
                    LatLngUTMConverter.PinZone(zoneResult.ZoneNumber, zoneResult.ZoneLetter);
                }
            }

            foreach (var arr in all)
            {
                var header = arr.Header;
                var headerSignature = arr.HeaderSignature;
                var headerJson = arr.HeaderJson;

                // basic GPS (could average start/end later)
                var materializedPerFile = arr.Stacks.Where(ds => ds.GPSStart != null &&  ds.GPSStart.Latitude != 0 && ds.GPSStart.Longitude != 0)
                .Select(ds => {
                    var g = ds.GPSStart;
                    var utm = converter.convertLatLngToUtm(g.Latitude, g.Longitude);
                    // The zone label joins number and letter, for example zone 32 with letter U
                    // gives "32U".
                    var lg = $"{utm.ZoneNumber}{utm.ZoneLetter}";
                    var tsUtc = AsUtc(g.Time);
                    // utmZ carries the GPS altitude as read.
                    return (ds: ds, utmX: utm.Easting, utmY: utm.Northing, utmZone: lg, lat: g.Latitude, lon: g.Longitude, ts: tsUtc, utmZ: (double)g.Altitude);
                })
                .OrderBy(x => x.ts)
                .ToList();
                
                // A file with no usable GPS contributes nothing, and its specs are not cached or
                // saved.
                if (materializedPerFile.Count == 0) continue;
                
                // Cache TTEM specs per header xsignature for reuse and backfilling (only once per unique header)
                if (!specsBySignature.TryGetValue(headerSignature, out var specsForHeader))
                {
                    specsForHeader = ConvertHeaderToServiceRxTxSpecs(header);
                    var utm = converter.convertLatLngToUtm(materializedPerFile[0].lat, materializedPerFile[0].lon);
                    specsForHeader.UTMZone = utm.ZoneNumber;
                    specsForHeader.UTMZoneLetter = utm.ZoneLetter;
                    specsBySignature[headerSignature] = specsForHeader;
                    headerJsonBySignature[headerSignature] = headerJson;
                    defaultSpecs ??= specsForHeader;
                }

                try
                {
                    // Needs Timing and at least two fixes. Fix positions are tied to their
                    // recorded times, and each stack's position is evaluated at its shifted
                    // timestamp by linear interpolation between the bracketing fixes.
                    if (header != null && header.Timing != null && materializedPerFile.Count >= 2)
                    {
                        // Half - stack durations in seconds
                        double lmHalfStackSeconds = header.Timing.LM_PeriodTime * 1e-6 * (header.Timing.LM_StackSize / 2.0);
                        double hmHalfStackSeconds = header.Timing.HM_PeriodTime * 1e-6 * (header.Timing.HM_StackSize / 2.0);

                        // Original timestamps (at stack end, shift to stack center)
                        var tOrig = materializedPerFile.Select(p =>
                        {
                            double half = p.ds.HighMoment ? hmHalfStackSeconds : lmHalfStackSeconds;
                            return p.ts.AddSeconds(-half);
                        }).ToArray();
                        var xIn = materializedPerFile.Select(p => p.utmX).ToArray();
                        var yIn = materializedPerFile.Select(p => p.utmY).ToArray();

                        // Ensure ascending by time before interpolation
                        int m0 = materializedPerFile.Count;
                        
                        // An index sort keeps x and y paired with their times. LowerBoundDateTime
                        // requires ascending times, and LM and HM half-stacks can reorder them.
                        var idx = Enumerable.Range(0, m0).ToArray();
                        Array.Sort(idx, (a, b) => tOrig[a].CompareTo(tOrig[b]));
                        var tAsc = idx.Select(i => tOrig[i]).ToArray();
                        var xAsc = idx.Select(i => xIn[i]).ToArray();
                        var yAsc = idx.Select(i => yIn[i]).ToArray();

                        // Interpolate UTM to stack-center timestamps
                        var xOut = new double[m0];
                        var yOut = new double[m0];
                        for (int i = 0; i < m0; i++)
                        {
                            // Worked case: fixes at t = 0 s (x = 0) and t = 1 s (x = 10) with a
                            // 0.1 s half-stack give tAsc = [-0.1, 0.9]. The query at 0 s finds k =
                            // 1, u = 0.1 / 1.0 = 0.1, so x = 1. The query at 1 s is past the end
                            // and takes x = 10.
                            var tq = materializedPerFile[i].ts;
                            int k = LowerBoundDateTime(tAsc, tq);
                            // Queries at or before the first fix, or after the last, take the end
                            // position instead of extrapolating.
                            if (k <= 0) { xOut[i] = xAsc[0]; yOut[i] = yAsc[0]; continue; }
                            if (k >= m0) { xOut[i] = xAsc[m0 - 1]; yOut[i] = yAsc[m0 - 1]; continue; }

                            int i0 = k - 1, i1 = k;
                            var t0 = tAsc[i0]; var t1 = tAsc[i1];
                            double dt = (t1 - t0).TotalSeconds;
                            // Two fixes with identical times give dt = 0, and u = 0 then takes the
                            // earlier fix instead of dividing by zero.
                            double u = dt > 1e-9 ? (tq - t0).TotalSeconds / dt : 0.0;
                            xOut[i] = LerpDouble(xAsc[i0], xAsc[i1], u);
                            yOut[i] = LerpDouble(yAsc[i0], yAsc[i1], u);
                        }

                        // Replace materialized per-file UTM values with interpolated values (keep same timestamps)
                        for (int i = 0; i < m0; i++)
                        {
                            var p = materializedPerFile[i];
                            materializedPerFile[i] = (p.ds, xOut[i], yOut[i], p.utmZone, p.lat, p.lon, p.ts, p.utmZ);
                        }
                    }
                }
                catch (Exception iex)
                {
                    Trace.WriteLine("WARN: UTM interpolation to centered timestamps failed: " + iex.Message + ". Proceeding without interpolation.");
                }


                // TEM2Go positions are averaged between the two GPS receivers, with no along-track
                // shift.
                if (isTem2GoImport)
                {
                    try
                    {
                        materializedPerFile = ApplyGpsLagForTem2Go(materializedPerFile, converter);
                        filesCorrected++;
                    }
                    catch (Exception fex)
                    {
                        Trace.WriteLine($"LAG: Skipped TEM2Go GPS averaging correction due to error: {fex.Message}");
                    }
                }
                else if (header?.Aux != null && header.RxTxSpecs != null && materializedPerFile.Count > 1)
                {
                    // Apply per-file GPS-lag (distance-based) positional alignment
                    try
                    {
                        materializedPerFile = ApplyGpsLagByDistance(materializedPerFile, header, converter, 0.4, 30.0, 0.0);
                        filesCorrected++;
                    }
                    catch (Exception fex)
                    {
                        Trace.WriteLine($"LAG: Skipped per-file distance-based correction due to error: {fex.Message}");
                    }
                }
                else
                {
                    // This branch is reached for non-TEM2Go files lacking Aux or RxTxSpecs, or
                    // with a single sample; their positions stay uncorrected.
                    Trace.WriteLine($"LAG: Skipped per-file distance-based correction due to missing Aux/RxTxSpecs or insufficient samples");
                }

                // Track which header each datastack came from and add to global list
                // Duplicate filtering is now handled at the survey line level in SaveOnlyNewlyImportedDataAsync
                foreach (var pair in materializedPerFile)
                {
                    if (pair.ds != null)
                    {
                        // Stacks dropped for missing GPS have no entry and would fall back to
                        // defaultSpecs, but they never reach the raw-stack loop.
                        headerSignatureByDatastack[pair.ds] = headerSignature;
                    }
                }
                materialized.AddRange(materializedPerFile);
            }

            // Sort by GPS timestamp across all files (this is the true data order)
            materialized = materialized.OrderBy(x => x.ts).ToList();
            Trace.WriteLine($"GPS→UTM: Converted, lag-corrected per-file (filesCorrected={filesCorrected}), and sorted {materialized.Count} stacks");
            progress?.Report((55, "GPS converted & lag corrected"));

            if (!materialized.Any())
                return ("No datastacks with valid GPS were found.", 0, 0, new HashSet<int>(), new List<string>());

            // Count datastacks that fall outside all line windows
            if (segmentsToUse != null && segmentsToUse.Count > 0 && materialized.Any())
            {
                int outOfBounds = 0;
                foreach (var m in materialized)
                {
                    int line = AssignLineNumber(m.ts, segmentsToUse, LineTimeToleranceSeconds);
                    if (line == -1)
                    {
                        outOfBounds++;
                    }
                }
                if (outOfBounds > 0)
                {
                    Trace.WriteLine($"WARNING: {outOfBounds} datastack(s) fell outside all line windows (±{LineTimeToleranceSeconds}s tolerance); they will be skipped.");
                }
            }
            // IMPORTANT: avoid reference-type equality on RxTxSpecs
            var rxTxInfoBySignature = new Dictionary<string, TEMImager.Services.RxTxSpecsInfo>(StringComparer.Ordinal);
            // Maps a database spec id back to the in-memory spec object; station stacking uses it
            // to resolve the majority id of a bin. The first spec seen for an id is kept.
            var rxTxSpecById = new Dictionary<long, TEMImager.Services.RxTxSpecs>();

            foreach (var kvp in specsBySignature)
            {
                var sig = kvp.Key;
                var spec = kvp.Value;
                headerJsonBySignature.TryGetValue(sig, out var json);
                // Called once per unique signature with the first segment's line number. When no
                // line file is given this is null, because auto segments are only generated
                // further down.
                var saved = await _project.EnsureRxTxSpecsAsync(spec, segmentsToUse?.FirstOrDefault()?.LineNumber, null, sig, json);
                if (saved != null)
                {
                    rxTxInfoBySignature[sig] = saved;
                    if (saved.RxTxSpecsId > 0 && !rxTxSpecById.ContainsKey(saved.RxTxSpecsId))
                    {
                        rxTxSpecById[saved.RxTxSpecsId] = spec;
                    }
                    if (defaultSpecs == null)
                    {
                        defaultSpecs = spec;
                    }
                }
            }

            // Reached only when no file produced a cached spec, so the canonical header is
            // converted directly.
            if (defaultSpecs == null && canonicalHeader != null)
            {
                defaultSpecs = ConvertHeaderToServiceRxTxSpecs(canonicalHeader);
            }

            // Without line file segments, lines are numbered from one past the project's highest
            // line, or 1 for an empty project or if reading the lines throws.
            if (segmentsToUse == null || segmentsToUse.Count == 0)
            {
                int nextLineNumber = 1;
                try
                {
                    if (_project.SurveyLines != null && _project.SurveyLines.Any())
                    {
                        nextLineNumber = _project.SurveyLines.Max(l => l.LineNumber) + 1;
                    }
                }
                catch
                {
                    // ignore and fall back to 1
                }

                // Cuts the time-sorted samples into 5-minute windows separated by 1-second gaps;
                // windows without samples create no line.
                var autoSegments = GenerateAutoSegmentsFromMaterialized(materialized, nextLineNumber, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(1));

                // Last-resort fallback: cover entire range if generation produced nothing
                if (autoSegments.Count == 0)
                {
                    // materialized is time-sorted and non-empty here, so this single segment spans
                    // every stack.
                    var startTs = materialized.First().ts;
                    var endTs = materialized.Last().ts;
                    autoSegments.Add(new LineSegment
                    {
                        LineNumber = nextLineNumber,
                        StartTime = AsUtc(startTs),
                        EndTime = AsUtc(endTs),
                        IsValid = true
                    });
                }
                segmentsToUse = autoSegments;
                NormalizeSegmentsToUtc(segmentsToUse);
                Trace.WriteLine($"NO LINE FILE: Auto-generated {segmentsToUse.Count} segment(s) starting at line {nextLineNumber}; duration=5m, gap=1s");
                progress?.Report((60, $"Auto-generated {segmentsToUse.Count} line segments"));
            }

            // Compute cumulative distance along the whole survey for each materialized sample (UTM-based, time order)
            double totalSurveyDistance = 0.0;
            var materializedWithProfile = new List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ, double profileDist, double totalSurveyDistance)>();
            
            for (int i = 0; i < materialized.Count; i++)
            {
                var cur = materialized[i];
                
                // Calculate distance to previous sample
                if (i > 0)
                {
                    var prev = materialized[i-1];
                    double dx = cur.utmX - prev.utmX;
                    double dy = cur.utmY - prev.utmY;
                    double delta = Math.Sqrt(dx * dx + dy * dy);
                    totalSurveyDistance += delta;
                }
                // profileDist is 0 for now and is filled in per line below; samples outside every
                // line window keep 0.
                materializedWithProfile.Add((cur.ds, cur.utmX, cur.utmY, cur.utmZone, cur.lat, cur.lon, cur.ts, cur.utmZ, 0.0, totalSurveyDistance));
            }

            // Profile distance: cumulative distance along each survey line in time order
            var indexedByLine = materializedWithProfile
                .Select((w, idx) => (idx, w, line: AssignLineNumber(w.ts, segmentsToUse, LineTimeToleranceSeconds)))
                .Where(x => x.line != -1)
                .GroupBy(x => x.line)
                .ToList();

            foreach (var lineGroup in indexedByLine)
            {
                // The global list is already time-sorted; this ordering makes the per-line run
                // independent of that.
                var ordered = lineGroup.OrderBy(x => x.w.ts).ToList();
                double run = 0.0;
                for (int i = 0; i < ordered.Count; i++)
                {
                    if (i > 0)
                    {
                        double dx = ordered[i].w.utmX - ordered[i - 1].w.utmX;
                        double dy = ordered[i].w.utmY - ordered[i - 1].w.utmY;
                        double step = Math.Sqrt(dx * dx + dy * dy);
                        // A NaN or infinite step, such as from a failed conversion, is skipped and
                        // the running distance does not grow.
                        if (double.IsFinite(step) && step >= 0)
                        {
                            run += step;
                        }
                    }
                    int globalIndex = ordered[i].idx;
                    var old = materializedWithProfile[globalIndex];
                    // Tuples are values, so the updated tuple must be stored back into the list.
                    materializedWithProfile[globalIndex] = (old.ds, old.utmX, old.utmY, old.utmZone, old.lat, old.lon, old.ts, old.utmZ, run, old.totalSurveyDistance);
                }
            }

            var rawList = new List<RawStackData>();
            int bFieldPasses = 0;
            int totalSamples = materializedWithProfile.Count;
            int samplesProcessed = 0;

            foreach (var m in materializedWithProfile)
            {
                samplesProcessed++;
                var ds = m.ds;
                if (ds == null) continue;

                bool isHm = ds.HighMoment;
                // Stacks take the spec of their own header signature, and the database id is set
                // only when saving the spec returned a positive id.
                TEMImager.Services.RxTxSpecs specForStack = defaultSpecs;
                long? specId = null;
                if (headerSignatureByDatastack.TryGetValue(ds, out var sig))
                {
                    if (specsBySignature.TryGetValue(sig, out var sp)) specForStack = sp;
                    if (rxTxInfoBySignature.TryGetValue(sig, out var info) && info != null && info.RxTxSpecsId > 0) specId = info.RxTxSpecsId;
                }
                // Only possible when no spec exists at all; the stack is skipped.
                if (specForStack == null) continue;

                // Default Rx–Tx distance is the Rx coil X position from the spec. TEM2Go stacks
                // replace it with the per-stack aux value "CoilDistance" when present.
                double rxTxDistance = specForStack.RxCoilXYZPos[0];
                double rxTxDistanceBField = 0.0;
                double rxTxDistanceGpsBased = 0.0;

                // GPS-based Rx/Tx distance from the two GPS receivers
                if (ds.GPSDevice1 != null && ds.GPSDevice1.Latitude != 0 && ds.GPSDevice1.Longitude != 0 &&
                    ds.GPSStart != null && ds.GPSStart.Latitude != 0 && ds.GPSStart.Longitude != 0)
                {
                    var utmStart = converter.convertLatLngToUtm(ds.GPSStart.Latitude, ds.GPSStart.Longitude);
                    var utmDev1 = converter.convertLatLngToUtm(ds.GPSDevice1.Latitude, ds.GPSDevice1.Longitude);
                    double gdx = utmDev1.Easting - utmStart.Easting;
                    double gdy = utmDev1.Northing - utmStart.Northing;
                    double gpsDist = Math.Sqrt(gdx * gdx + gdy * gdy);
                    if (double.IsFinite(gpsDist) && gpsDist >= 0)
                    {
                        rxTxDistanceGpsBased = gpsDist;
                    }
                }

                if (isTem2GoImport && ds.AuxDevice1Values != null && ds.AuxDevice1Values.TryGetValue("CoilDistance", out var coilDistance))
                {
                    rxTxDistance = coilDistance;
                }
                if (isTem2GoImport && ds.AuxDevice1Values != null && ds.AuxDevice1Values.TryGetValue("CoilDistanceBField", out var coilDistanceBField))
                {
                    rxTxDistanceBField = coilDistanceBField;
                }

                // Gate centres come from the channel's spec in seconds, shift included. Stacks
                // whose channel has no gates are skipped.
                var gateCentres = isHm ? specForStack.HM_GateCentreTime : specForStack.LM_GateCentreTime;
                if (gateCentres == null || gateCentres.Length == 0) continue;

                var tapered = ds.TaperedData;
                var taperedStd = ds.TaperedSTD;
                // Stacks without tapered data or its STD are skipped; the STD array is copied as
                // read, without moment normalization or data factor.
                if (tapered == null || tapered.Length == 0 || taperedStd == null) continue;

                var voltages = tapered.Select(v => (double)v).ToArray();
                var voltagesStd = taperedStd.Select(v => (double)v).ToArray();
                var gateIndex = Enumerable.Range(0, voltages.Length).ToArray();

                // Normalize by transmitter moment
                float txCurrent = ds.TxCurrent;
                int nTurns = specForStack.NTurnsTxLoop;
                double loopArea = specForStack.TxLoopArea;
                // Divides by the transmitter moment, turns × area × current. For example, 1 turn,
                // a 2 × 2 m loop and 5 A give 20, so 1e-6 becomes 5e-8. At 0.2 A or less, or
                // without turns or area, voltages stay unnormalized.
                if (txCurrent > 0.2 && nTurns > 0 && loopArea > 0)
                {
                    double moment = nTurns * loopArea * txCurrent;
                    for (int g = 0; g < voltages.Length; g++)
                    {
                        voltages[g] /= moment;
                    }
                }

                // The 0/1 InUseFlag is derived from the boolean flags returned by this filter. The
                // filter runs before the line check, so bFieldPasses also counts stacks dropped at
                // the next line assignment.
                bool[] filterFlags = TEMImage_Beta.Processing.Processing.SmoothnessFilter_rawstack(voltages, gateCentres, 100.0, isHm ? 0 : 1, 0, 1e-5, isHm ? 5e-5 : 3e-5, true, false);
                bFieldPasses++;
                var inUseFlags = filterFlags.Select(b => b ? 1 : 0).ToArray();

                // Id built from the shifted UTC timestamp to the millisecond plus the channel, so
                // an LM and an HM stack at the same instant get distinct ids.
                var rawStationId = $"Raw_{m.ts:yyyyMMddHHmmssfff}_{(isHm ? "HM" : "LM")}";
                int lineNumber = AssignLineNumber(m.ts, segmentsToUse, LineTimeToleranceSeconds);
                // Stacks outside every line window are dropped; with auto segments these are
                // stacks in the 1-second gaps beyond the 0.5 s tolerance.
                if (lineNumber == -1) continue;

                rawList.Add(new RawStackData
                {
                    LineNumber = lineNumber,
                    StationId = rawStationId,
                    UtmX = m.utmX, UtmY = m.utmY, UtmZ = m.utmZ,
                    Latitude = m.lat,
                    Longitude = m.lon,
                    Elevation = m.utmZ,
                    Timestamp = m.ts,
                    AuxGpsLatitude = ds.GPSDevice1?.Latitude,
                    AuxGpsLongitude = ds.GPSDevice1?.Longitude,
                    AuxGpsElevation = ds.GPSDevice1?.Altitude,
                    Channel = isHm ? "HM" : "LM",
                    Current = ds.TxCurrent,
                    Voltage_in = ds.TxHPInVolt,
                    Voltage_out = ds.TxRegOutVolt,
                    speed = (float)(ds.GPSStart?.Speed ?? 0.0),
                    GateIndex = gateIndex,
                    VoltageValues = ds.HighMoment
                        ? voltages.Select(v => v * specForStack.HM_DataFactor).ToArray()
                        : voltages.Select(v => v * specForStack.LM_DataFactor).ToArray(),
                    VoltageValuesSTD = voltagesStd,
                    InUseFlag = inUseFlags,
                    WaterDepth = 0,
                    RxTxDistance = rxTxDistance,
                    RxTxDistanceBField = rxTxDistanceBField,
                    RxTxDistanceGPSBased = rxTxDistanceGpsBased,
                    RxCoilHeight = specForStack.RxCoilXYZPos[2],
                    TxCoilHeight = specForStack.TxLoopXYZPos[2],
                    TotalSurveyDistance = m.totalSurveyDistance,
                    ProfileDistance = m.profileDist,
                    RxTxSpecsId = specId
                });

                // Reports every 500 samples on the 65–80 range. For example, 1000 of 2000 samples
                // gives 65 + (int)7.5 = 72.
                if (samplesProcessed % 500 == 0)
                {
                    int pct = 65 + (int)(15.0 * samplesProcessed / totalSamples);
                    if (pct > 80) pct = 80;
                    progress?.Report((pct, $"Building raw stacks {samplesProcessed}/{totalSamples}"));
                }
            }

            Trace.WriteLine($"RAW: Built {rawList.Count} RawStackData (SmoothnessFilter calls={bFieldPasses})");
            progress?.Report((82, $"Raw stacks built: {rawList.Count}"));

            // --- Final global balancing pass ---
            // Some stacks may have a negative RxTxDistance.
            // Interpolate missing values by timestamp across the full series.
            var seriesRaw = rawList
                .Where(r => r.RxTxDistance >= 0 && r.Timestamp != default)
                .Select(r => (ts: r.Timestamp, dist: r.RxTxDistance))
                .OrderBy(x => x.ts)
                .ToList();

            // A single valid value is copied into every negative entry.
            if (seriesRaw.Count == 1)
            {
                // Only one valid measurement → just fill everything with that.
                double constantDist = seriesRaw[0].dist;
                foreach (var rd in rawList)
                {
                    if (rd.RxTxDistance < 0)
                        rd.RxTxDistance = constantDist;
                }
            }
            else if (seriesRaw.Count > 1)
            {
                var tsArrayRaw = seriesRaw.Select(x => x.ts).ToArray();
                var distArrayRaw = seriesRaw.Select(x => x.dist).ToArray();

                foreach (var rd in rawList)
                {
                    // skip if we already have a valid value
                    if (rd.RxTxDistance >= 0) continue;

                    var tq = rd.Timestamp;
                    // Binary search on the sorted valid timestamps; with duplicate times any
                    // matching index may be returned.
                    int idx = Array.BinarySearch(tsArrayRaw, tq);

                    if (idx >= 0)
                    {
                        // exact match in time
                        rd.RxTxDistance = distArrayRaw[idx];
                        continue;
                    }

                    // insertion point → left/right neighbors
                    int k = ~idx;
                    if (k <= 0)
                    {
                        rd.RxTxDistance = distArrayRaw[0];
                    }
                    else if (k >= tsArrayRaw.Length)
                    {
                        rd.RxTxDistance = distArrayRaw[^1];
                    }
                    else
                    {
                        int i0 = k - 1;
                        var t0 = tsArrayRaw[i0];
                        var t1 = tsArrayRaw[k];
                        double dt = (t1 - t0).TotalSeconds;
                        double u = dt > 0
                            ? (tq - t0).TotalSeconds / dt
                            : 0.0;

                        double d0 = distArrayRaw[i0];
                        double d1 = distArrayRaw[k];
                        rd.RxTxDistance = d0 + (d1 - d0) * u; // linear interpolation
                    }
                }
            }



            // ------------------ Use .stb-derived line segmentation (time windows) ------------------
            // Station grouping by time-based groups (<= MinGroupInterval)
            var stationInterval = UserSettings.Instance.StationInterval;

            // One group per line, ascending by line number, which fixes the order of the station
            // work items.
            var lineGroups = rawList
                .GroupBy(r => r.LineNumber)
                .OrderBy(g => g.Key)
                .ToList();

            // 1) Build the work items (line, bin) and their payloads first
            var stationWorkItems = new List<(int lineNumber, int bin, List<RawStackData> binList, List<RawStackData> axisPart)>();
            foreach (var lg in lineGroups)
            {
                // Each bin of a line becomes one work item; all bins of the line share the same
                // leftovers list object as their axis part.
                var (timeBins, leftovers) = TEMImage_Beta.Processing.TrapezProcessing.GroupRawForProgressiveGatePositioning(lg, stationInterval);
                for (int i = 0; i < timeBins.Count; i++)
                {
                    stationWorkItems.Add((lg.Key, i, timeBins[i], leftovers));
                }
            }

            Trace.WriteLine($"GROUPING: {stationWorkItems.Count} station bins across {lineGroups.Count} line(s)");
            progress?.Report((83, $"Grouping complete: {stationWorkItems.Count} station bins"));

            // 2) Prepare shared containers and enable parallel execution for station stacking
            var stationStackList = new TEMImager.Services.StationStackData[stationWorkItems.Count];

            var linesEncountered = new ConcurrentDictionary<int, byte>();
            // Leaves one core free, but never drops below one worker.
            var plOpt = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
            int completedStations = 0;
            // totalStations is at least 1 so the progress division is safe. reportStep targets
            // about 40 reports, for example 200 stations report every 5.
            int totalStations = stationWorkItems.Count == 0 ? 1 : stationWorkItems.Count;
            int reportStep = Math.Max(1, totalStations / 40); // ~2.5% chunks

            Parallel.For(0, stationWorkItems.Count, plOpt, idx =>
            {
                var (lineNum, binIndex, binList, axisPart) = stationWorkItems[idx];

                if (binList == null || binList.Count == 0)
                {
                    stationStackList[idx] = null;
                    return;
                }

                // The station's profile distance is the plain mean of its raw stacks' per-line
                // distances.
                double avgProfile = binList.Average(g => g.ProfileDistance);

                // Use the most common specification in the bin
                var specificationGroups = binList.GroupBy(g => g.RxTxSpecsId).ToList();
                TEMImager.Services.RxTxSpecs stackingSpec = defaultSpecs;
                var specIdForStack = specificationGroups
                    .Where(g => g.Key.HasValue && g.Key.Value > 0)
                    .OrderByDescending(g => g.Count())
                    .Select(g => (long?)g.Key!.Value)
                    .FirstOrDefault();
                if (specIdForStack.HasValue && specIdForStack.Value > 0 && rxTxSpecById.TryGetValue(specIdForStack.Value, out var sp))
                {
                    stackingSpec = sp;
                }

                if (stackingSpec == null)
                {
                    stationStackList[idx] = null;
                    return;
                }

                // Station numbering within the line is binIndex + 1, so the first bin is station
                // 1.
                var stationResult = TEMImage_Beta.Processing.TrapezProcessing.StackStationFromRawWithProgressiveGatePositioning(binList, stackingSpec, binIndex + 1, avgProfile, axisPart);

                if (stationResult == null)
                {
                    stationStackList[idx] = null;
                    return;
                }

                // Lower-middle median: four stacks at 1, 2, 3 and 4 s give 2 s, so the station
                // time is always one of its stacks' times.
                var stationTimestamp = MedianDateTime(binList.Select(g => g.Timestamp).ToArray());
                linesEncountered.TryAdd(lineNum, 0);

                var stationId = $"{lineNum}_{(binIndex + 1).ToString("D5", CultureInfo.InvariantCulture)}";

                // Takes the survey distance of the raw stack nearest in time across all lines.
                // rawList is only read during the parallel loop, so concurrent reads are not
                // racing any writes.
                var stationTotalSurveyDistance = rawList.OrderBy(x => Math.Abs((x.Timestamp - stationTimestamp).TotalMilliseconds))
                    .FirstOrDefault()?.TotalSurveyDistance ?? 0.0;

                var st = new TEMImager.Services.StationStackData
                {
                    LineNumber = lineNum,
                    StationId = stationId,
                    UtmX = stationResult.UTMx,
                    UtmY = stationResult.UTMy,
                    UtmZ = stationResult.Elevation,
                    Latitude = stationResult.Latitude,
                    Longitude = stationResult.Longitude,
                    Elevation = stationResult.Elevation,
                    AuxGpsLatitude = stationResult.AuxGpsLatitude,
                    AuxGpsLongitude = stationResult.AuxGpsLongitude,
                    AuxGpsElevation = stationResult.AuxGpsElevation,
                    Timestamp = stationTimestamp,
                    ProfileDistance = avgProfile,
                    TotalSurveyDistance = stationTotalSurveyDistance,
                    WaterDepth = null,
                    RxTxDistance = stationResult.rxtxdist,
                    RxTxDistanceBField = stationResult.rxtxdistBField,
                    RxTxDistanceGPSBased = stationResult.rxtxdistGPSBased,
                    RxCoilHeight = stackingSpec.RxCoilXYZPos[2],
                    TxCoilHeight = stackingSpec.TxLoopXYZPos[2],
                    RxTxSpecsId = specIdForStack

                };

                // A channel missing from the stacking result leaves that channel's arrays unset;
                // present channels get empty arrays instead of nulls.
                if (stationResult.LMChannelData != null)
                {
                    var lm = stationResult.LMChannelData;
                    st.LM_VoltageValues = lm.StackedTaperedData ?? Array.Empty<double>();
                    st.LM_VoltageValues_STD = lm.StackedStandardDeviation ?? Array.Empty<double>();
                    st.LM_InUseFlags = lm.FilterFlags ?? Array.Empty<int>();
                }
                if (stationResult.HMChannelData != null)
                {
                    var hm = stationResult.HMChannelData;
                    st.HM_VoltageValues = hm.StackedTaperedData ?? Array.Empty<double>();
                    st.HM_VoltageValues_STD = hm.StackedStandardDeviation ?? Array.Empty<double>();
                    st.HM_InUseFlags = hm.FilterFlags ?? Array.Empty<int>();
                }


                // Must run after the channel arrays are assigned, because it reads the stacked
                // voltages and replaces the STD arrays.
                InflateStdNearSignReversal(st);

                stationStackList[idx] = st;

                // Interlocked counter because iterations finish on several threads; reports map
                // onto the 83–90 range.
                int completed = Interlocked.Increment(ref completedStations);
                if (completed % reportStep == 0 || completed == totalStations)
                {
                    int pct = 83 + (int)(7.0 * completed / totalStations); // 83 -> 90
                    if (pct > 90) pct = 90;
                    progress?.Report((pct, $"Stacking raw data into soundings {completed}/{totalStations}"));
                }
            });

            // Count soundings for logging
            int finalCount = stationStackList.Count(s => s != null);

            Trace.WriteLine($"STACKED: {finalCount} soundings");

            if (finalCount > 0) {
                progress?.Report((90, $"Sounding stacks built: {finalCount}"));
            }
            // Infer and upsert SurveyLine segments from materialized (time ascending) list
            
            try
            {
                // Group materialized samples by line number
                var groups = materializedWithProfile
                    .Select(g => (item: g, line: AssignLineNumber(g.ts, segmentsToUse, LineTimeToleranceSeconds)))
                    .Where(t => t.line != -1)
                    .GroupBy(t => t.line, t => t.item)
                    .ToList();

                foreach (var grp in groups)
                {
                    var ordered = grp.OrderBy(g => g.ts).ToList();
                    if (ordered.Count == 0) continue;
                    var first = ordered.First();
                    var last = ordered.Last();
                    // LineId is set to the line number, and the line's start and end come from its
                    // first and last samples in time.
                    var line = new TEMImager.Services.SurveyLine
                    {
                        LineId = grp.Key,
                        LineNumber = grp.Key,
                        StartTime = first.ts,
                        EndTime = last.ts,
                        StartUtmX = first.utmX,
                        StartUtmY = first.utmY,
                        EndUtmX = last.utmX,
                        EndUtmY = last.utmY
                    };
                    _project.UpsertSurveyLine(line);
                }
                Trace.WriteLine($"SURVEY LINES: Upserted {groups.Count} line(s)");
            }
            catch { }

            // Tracking must start before the Add calls so the added records count as new, and must
            // stop before SaveOnlyNewlyImportedDataAsync, which saves what was tracked.
            _project.StartImportTracking();
            progress?.Report((92, "Started import tracking & preparing save"));

            // Add data to project AFTER import tracking is started to properly track new records
            _project.AddRawStackDataRange(rawList);
            _project.AddStationStackDataRange(stationStackList);
            Trace.WriteLine("PROJECT: Added data to in-memory project");
            progress?.Report((94, "Data added to project, saving to database..."));

            // Save ONLY newly imported data (duplicates automatically excluded by survey line processing)
            _project.StopImportTracking();
            await _project.SaveOnlyNewlyImportedDataAsync();
            Trace.WriteLine("DB: Saved newly imported data");
            progress?.Report((97, "Database save complete"));

            // The line count is taken from lines that produced at least one station, which can be
            // fewer than the lines with raw stacks.
            var status = $"OK: Imported {rawList.Count} raw stacks and {finalCount} stations across {linesEncountered.Count} line(s)";
            var linesImported = new HashSet<int>(linesEncountered.Keys);
            progress?.Report((99, "Finalizing import"));

            if (warnings.Count > 0)
            {
                // Singular for one warning, plural otherwise.
                status += $" (with {warnings.Count} warning{(warnings.Count == 1 ? string.Empty : "s")})";
            }

            return (status, rawList.Count, finalCount, linesImported, warnings);
        }



        /// <summary>
        /// TEM 2 GO: averages GPSStart and GPSDevice1 positions per stack and rebuilds UTM from the averaged coordinate.
        /// No lag shift is applied.
        /// </summary>
        private static List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ)>
            ApplyGpsLagForTem2Go(
                List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ)> materializedSamples,
                LatLngUTMConverter utmConverter
        )
        {
            // Local mean of two altitudes: skips NaN, returns the other if one is invalid.
            double AverageAltitude(float altA, float altB)
            {
                // Float NaN marks a missing altitude; with both missing the result is NaN, which
                // the caller replaces with the tuple's altitude.
                bool aOk = !float.IsNaN(altA);
                bool bOk = !float.IsNaN(altB);
                if (!aOk && !bOk) return double.NaN;   // caller will fall back to station Z
                if (!aOk) return altB;
                if (!bOk) return altA;
                return (altA + altB) / 2.0;
            }

            if (materializedSamples == null)
                throw new ArgumentNullException(nameof(materializedSamples));
            // An empty list is returned as the same instance.
            if (materializedSamples.Count == 0)
                return materializedSamples;

            var corrected = new List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ)>(materializedSamples.Count);
            foreach (var sample in materializedSamples)
            {
                // TEM 2 GO ONLY: average GPSStart and GPSDevice1 lat/lon when both are present,
                // then rebuild UTM from that averaged coordinate. Do NOT apply TTEM lag correction.
                var gpsStart = sample.ds?.GPSStart;
                var gpsDevice1 = sample.ds?.GPSDevice1;
                bool startValid = IsValidGps(gpsStart);
                bool dev1Valid = IsValidGps(gpsDevice1);

                // With neither fix usable, the sample is kept unchanged, including its earlier
                // interpolated UTM position.
                if (!startValid && !dev1Valid)
                {
                    corrected.Add(sample);
                    continue;
                }

                double avgLat, avgLon;
                double avgAlt;   // altitude [m] reported by the GPS(es)
                if (startValid && dev1Valid)
                {
                    // Plain arithmetic midpoint of the two fixes. For example, latitudes 55.0000
                    // and 55.0002 give 55.0001; near the antimeridian the longitudes are not
                    // wrapped.
                    avgLat = (gpsStart.Latitude + gpsDevice1.Latitude) / 2.0;
                    avgLon = (gpsStart.Longitude + gpsDevice1.Longitude) / 2.0;
                    avgAlt = AverageAltitude(gpsStart.Altitude, gpsDevice1.Altitude);
                }
                else
                {
                    var g = startValid ? gpsStart : gpsDevice1;
                    avgLat = g.Latitude;
                    avgLon = g.Longitude;
                    avgAlt = g.Altitude;   // may be NaN; handled below with station fallback
                }

                // Vertical fallback: use the station altitude that already arrives on the tuple.
                if (double.IsNaN(avgAlt))
                    avgAlt = sample.utmZ;

                // UTM is recomputed from the averaged coordinate, replacing the interpolated
                // easting and northing on the tuple.
                var utm = utmConverter.convertLatLngToUtm(avgLat, avgLon);
                string utmZone = $"{utm.ZoneNumber}{utm.ZoneLetter}";

                corrected.Add((sample.ds, utm.Easting, utm.Northing, utmZone, avgLat, avgLon, sample.ts, avgAlt));
            }
            return corrected;
        }

        /// <summary>
        /// Apply per-file GPS lag correction to already materialized datastack UTM positions.
        /// Each position is moved along the track by the system GPS lag S = |GPS lever arm X − mean(Rx,Tx X)|.
        /// Samples without enough track length are clamped to the first (GPS ahead) or last (GPS behind) fix.
        /// </summary>
        private static List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ)>
            ApplyGpsLagByDistance(
                List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ)> materializedSamples,
                Header header,
                LatLngUTMConverter utmConverter,
                double holdSpeed = 0.1,              // Min speed to orient (m/s)
                double maxInterpGap = 30.0,          // Max jump distance allowed in interpolation
                double correctionMarginMeters = 0.0  // Optional margin [m] added to threshold for starting correction (0 = use exact lag)
        )
        {
            // With one sample or none there is no track to move along.
            int n = materializedSamples.Count;
            if (n <= 1) return materializedSamples;

            var aux = header.Aux;
            var specs = header.RxTxSpecs;
            int gpsInUse = aux.GPS_InUse;
            // GPS_InUse 1 selects GPS1 and 2 selects GPS2; any other value falls back to GPS0's
            // lever arm.
            int gpsInUseUsed = (gpsInUse == 1) ? 1 : (gpsInUse == 2) ? 2 : 0;
            System.Numerics.Vector3 gpsPos = (gpsInUseUsed == 1)
                ? aux.GPS1_XYZPos
                : (gpsInUseUsed == 2)
                    ? aux.GPS2_XYZPos
                    : aux.GPS0_XYZPos;
            // Signed offset of the GPS from the mean Rx/Tx X position. For example, GPS X = 3.0,
            // Tx X = 1.0 and Rx X = -2.0 give 3.0 - (-0.5) = 3.5 m, and a positive value means the
            // GPS is ahead.
            double signedLagMeters = gpsPos.X - (specs.TxLoop_XYZPos.X + specs.RxCoil_XYZPos.X) / 2.0;
            double lagMeters = Math.Abs(signedLagMeters);
            bool ahead = signedLagMeters > 0;

            // Offsets of 0.5 m or less return the input list unchanged.
            if (lagMeters <= 0.5)
            {
                // GPS is already aligned (≤0.5m offset) -> no correction needed
                return materializedSamples;
            }

            double EuclideanDistance(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);
            // Lower-middle median of an array copy; empty input yields 0.
            double MedianOf(IEnumerable<double> values)
            {
                var array = values.ToArray();
                if (array.Length == 0)
                    return 0.0;

                Array.Sort(array);
                int count = array.Length;
                if (count % 2 == 1)
                {
                    return array[count / 2];
                }

                // lower-middle for even counts
                return array[(count / 2) - 1];
            }

            // helper lower-bound for sorted doubles (returns first index i such that arr[i] >= x)
            int LowerBoundIndex(double[] sortedAscending, double value)
            {
                // Binary search over a sorted array; it returns Length when every element is below
                // the value.
                int lo = 0, hi = sortedAscending.Length;
                while (lo < hi) // [Lower and upper bounds]
                {
                    int mid = (lo + hi) >> 1;
                    if (sortedAscending[mid] < value) lo = mid + 1; else hi = mid;
                }
                return lo;
            }

            // The median fix picks one UTM zone, and every corrected point is converted back to
            // lat/lon in that zone.
            var originLat = MedianOf(materializedSamples.Select(m => m.lat));
            var originLon = MedianOf(materializedSamples.Select(m => m.lon));
            var zoneForIntegration = utmConverter.convertLatLngToUtm(originLat, originLon);
            int zoneForIntegrationId = zoneForIntegration.ZoneNumber;
            string zoneForIntegrationLetter = zoneForIntegration.ZoneLetter;

            // 1) UTM coords for all samples
            var utmXArr = new double[n]; // easting
            var utmYArr = new double[n]; // northing
            var utmZArr = new double[n]; // altitude
            
            // Pre-compute UTM coordinates for sample (single pass)
            for (int i = 0; i < n; i++)
            {
                // Positions are rebuilt from the tuples' lat/lon, which are the raw fixes, so the
                // earlier time interpolation of utmX and utmY does not feed this step.
                var utm = utmConverter.convertLatLngToUtm(materializedSamples[i].lat, materializedSamples[i].lon);
                utmXArr[i] = utm.Easting;
                utmYArr[i] = utm.Northing;
                utmZArr[i] = materializedSamples[i].utmZ;
            }


            // 1) distances between consecutive samples (in meters, via UTM)
            var stepMeters = new double[Math.Max(0, n - 1)];
            for (int i = 1; i < n; i++)
            {
                double ddX = utmXArr[i] - utmXArr[i - 1];
                double ddY = utmYArr[i] - utmYArr[i - 1];
                double d = Math.Sqrt(ddX * ddX + ddY * ddY);

                // Use speed from GPSStart of the previous sample (stability of motion orientation)
                float spd = materializedSamples[i - 1].ds?.GPSStart?.Speed ?? 0.0f;
                if (spd < holdSpeed)
                    d = 0.0;

                stepMeters[i - 1] = d;
            }

            // 2) cumulative arc length from the first valid fix
            var arcAtIdx = new double[n];
            // arcAtIdx starts at 0 and never decreases, which LowerBoundIndex requires.
            for (int i = 1; i < n; i++)
                arcAtIdx[i] = arcAtIdx[i - 1] + stepMeters[i - 1];

            // 3) burn-in until cumulative distance reaches the requested lag
            // Optional correctionMarginMeters extends the threshold to account for real-world noise.
            double thresholdMeters = lagMeters + Math.Max(0.0, correctionMarginMeters);
            int burnInIndex = 0;
            while (burnInIndex < n && arcAtIdx[burnInIndex] < thresholdMeters) burnInIndex++;

            double totalTrackMeters = arcAtIdx[Math.Max(0, n - 1)];
            var outSamples = new List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ)>(n);

            int keptOriginalBoundsOrGating = 0, keptOriginalGap = 0, interpolated = 0;
            int skippedDueToHistory = 0;
            int skippedDueToFutureArc = 0;
            int skippedDueToOutOfBoundsArc = 0;
            double firstX = utmXArr[0], firstY = utmYArr[0], firstZ = utmZArr[0];
            double lastX = utmXArr[Math.Max(0, n - 1)], lastY = utmYArr[Math.Max(0, n - 1)], lastZ = utmZArr[Math.Max(0, n - 1)];

            // 4) Interpolate by arc length instead of resampling the same timestamps
            for (int i = 0; i < n; i++)
            {
                // arc position of the coil: GPS ahead looks back by S, GPS behind looks forward by S
                double s_i = ahead ? arcAtIdx[i] - lagMeters : arcAtIdx[i] + lagMeters;
                bool inHistory = ahead && i < burnInIndex;
                // When the GPS is behind, samples within the threshold of the track end have no
                // track far enough ahead.
                bool inFuture = !ahead && totalTrackMeters - arcAtIdx[i] < thresholdMeters;
                bool outOfBounds = s_i < 0 || s_i > arcAtIdx[n - 1];

                double xi, yi, zi;
                string zone;

                // Clamped samples take the first fix when the GPS is ahead and the last fix when
                // it is behind. Their zone label is kept from the sample.
                if (outOfBounds || inHistory || inFuture)
                {
                    // Not enough track: clamp to first (ahead) or last (behind) fix
                    if (ahead)
                    {
                        xi = firstX; yi = firstY; zi = firstZ;
                    }
                    else
                    {
                        xi = lastX; yi = lastY; zi = lastZ;
                    }
                    zone = materializedSamples[i].utmZone;
                    if (outOfBounds) skippedDueToOutOfBoundsArc++;
                    if (inHistory) skippedDueToHistory++;
                    if (inFuture) skippedDueToFutureArc++;
                    keptOriginalBoundsOrGating++;
                }
                else
                {
                    // Locate neighbors in arc space
                    int j = LowerBoundIndex(arcAtIdx, s_i); // first idx with arcAtIdx[j] >= s_i
                    int j0 = Math.Max(0, j - 1);

                    // With s_i at most the last arc, the lower bound stays below n; this branch
                    // guards that bound.
                    if (j >= n)
                    {
                        // Beyond track end -> clamp to last point
                        xi = utmXArr[n - 1];
                        yi = utmYArr[n - 1];
                        zi = utmZArr[n - 1];
                        zone = materializedSamples[n - 1].utmZone;
                        skippedDueToOutOfBoundsArc++;
                        keptOriginalBoundsOrGating++;
                    }
                    else
                    {
                        int j1 = j;
                        double localStreakMeters = arcAtIdx[j1] - arcAtIdx[j0];
                        // A zero-length interval, such as from hold-speed zeroed steps, gives u =
                        // 0 and takes the earlier point.
                        double u = localStreakMeters > 1e-9 ? (s_i - arcAtIdx[j0]) / localStreakMeters : 0.0;

                        // Interpolation-gap fallback
                        double gap = EuclideanDistance(utmXArr[j1] - utmXArr[j0], utmYArr[j1] - utmYArr[j0]);

                        // When the bracketing fixes are more than maxInterpGap apart in the plane,
                        // the sample keeps its own position.
                        if (gap > maxInterpGap)
                        {
                            xi = utmXArr[i];
                            yi = utmYArr[i];
                            zi = utmZArr[i];
                            keptOriginalGap++;
                        }
                        else
                        {
                            xi = LerpDouble(utmXArr[j0], utmXArr[j1], u);
                            yi = LerpDouble(utmYArr[j0], utmYArr[j1], u);
                            zi = LerpDouble(utmZArr[j0], utmZArr[j1], u);
                            interpolated++;
                        }
                        zone = materializedSamples[i].utmZone;
                    }
                }

                // Lat/lon are recomputed from the chosen UTM point, so tuples stay consistent for
                // later consumers that read lat/lon.
                var latLng = utmConverter.convertUtmToLatLng(xi, yi, zoneForIntegrationId, zoneForIntegrationLetter);
                outSamples.Add((materializedSamples[i].ds, xi, yi, zone, latLng.Lat, latLng.Lng, materializedSamples[i].ts, zi));
            }

            try
            {
                Trace.WriteLine($"GPSLAG: samples={n}, requestedGpsInUse={gpsInUse}, gpsInUse={gpsInUseUsed}, gpsX={gpsPos.X:F3}, lagMeters={lagMeters:F3}, ahead={ahead}, burnInIndex={burnInIndex}, totalTrackMeters={totalTrackMeters:F1}, zone={zoneForIntegrationId}{zoneForIntegrationLetter}, margin={correctionMarginMeters:F2}, holdSpeed={holdSpeed:F2}, maxGap={maxInterpGap:F1}, keptOriginalBoundsOrGating={keptOriginalBoundsOrGating} (history={skippedDueToHistory}, future={skippedDueToFutureArc}, outOfBounds={skippedDueToOutOfBoundsArc}), keptOriginalGap={keptOriginalGap}, interpolated={interpolated}");
            }
            catch { }

            return outSamples;
        }

        private static bool IsTem2GoInstrument(string instrumentType)
        {
            if (string.IsNullOrWhiteSpace(instrumentType))
            {
                return false;
            }
            // Case-insensitive substring match, so a type such as "TEM2GO-x" is accepted.
            if (instrumentType.IndexOf("tem2go", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return false;
        }

        private static bool IstTEMInstrument(string instrumentType)
        {
            if (string.IsNullOrWhiteSpace(instrumentType))
            {
                return false;
            }
            // Both "ttem" and "floatem" types are accepted for TTEM imports.
            return instrumentType.IndexOf("ttem", StringComparison.OrdinalIgnoreCase) >= 0
                || instrumentType.IndexOf("floatem", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormalizeTtemInstrumentType(string instrumentType)
        {
            // A null type becomes an empty string; any type containing "floatem" is stored as
            // "tTEM", and others pass through unchanged.
            var normalized = instrumentType ?? string.Empty;
            if (normalized.IndexOf("floatem", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "tTEM";
            }
            return normalized;
        }

        private static string ComputeHeaderSignature(Header header)
        {
            // Normalize JSON: ignore nulls; stable property order by serializer
            var serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            // Null properties are omitted before hashing, so headers that differ only in missing
            // values hash alike.
            var normalized = JsonConvert.SerializeObject(header, Formatting.None, serializerSettings);
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(normalized);
            var hash = sha.ComputeHash(bytes);
            // Lowercase hex of the 32-byte SHA-256 digest, always 64 characters.
            return BitConverter
                .ToString(hash)
                .Replace("-", string.Empty)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Builds and stores one spec directly from a header, with the line number defaulting to 1
        /// when no segments are given. It uses the same signature and JSON scheme as the main
        /// import path.
        /// </summary>
        private async Task<RxTxSpecsInfo> SaveRxTxSpecsFromHeaderAsync(Header header, string projectName, List<LineSegment> lineSegments, int utmZoneNumber, string utmZoneLetter)
        {
            if (header == null) return null;

            // Create RxTxSpecs from header
            var rxTxSpecs = ConvertHeaderToServiceRxTxSpecs(header);
            rxTxSpecs.UTMZone = utmZoneNumber;
            rxTxSpecs.UTMZoneLetter = utmZoneLetter;

            // Use first line number from segments if available
            var lineNumber = lineSegments?.FirstOrDefault()?.LineNumber ?? 1;

            // Compute the canonical header signature for cross-referencing this row with other files
            var headerSignature = ComputeHeaderSignature(header);
            var headerJson = JsonConvert.SerializeObject(header, Formatting.None);

            return await _project.EnsureRxTxSpecsAsync(rxTxSpecs, lineNumber, null, headerSignature, headerJson);
        }

        /// Uses the EXACT field names from STB - no inference
        private TEMImager.Services.RxTxSpecs ConvertHeaderToServiceRxTxSpecs(Header header)
        {
            // Requires header.RxTxSpecs, Timing, InstrumentInfo and Meta to be non-null, since
            // they are dereferenced without checks.
            var src = header.RxTxSpecs; // only read from here
            var rxTxSpecs = new TEMImager.Services.RxTxSpecs
            {
                // Geometry
                RxCoilXYZPos = new double[] { src.RxCoil_XYZPos.X, src.RxCoil_XYZPos.Y, src.RxCoil_XYZPos.Z },
                RxCoilAreaChA = (float)src.RxCoil_AreaChA,
                RxCoilAreaChB = (float)src.RxCoil_AreaChB,
                LowPassFilterRxCoil = Array.Empty<double>(),
                LowPassFilterRxInst = Array.Empty<double>(),

                TxLoopXYZPos = new double[] { src.TxLoop_XYZPos.X, src.TxLoop_XYZPos.Y, src.TxLoop_XYZPos.Z },
                TxLoopXYlength = new double[] { src.TxLoop_XYLength.X, src.TxLoop_XYLength.Y },
                NTurnsTxLoop = src.TxLoop_NTurns,
                TxLoopArea = src.TxLoop_XYLength.X * src.TxLoop_XYLength.Y,

                // Set the spcecs tx currents which are used in raw stack overallout detection, for surveys were target current not match actual current
                LM_Tx_TargetCurrent =  (float)src.LM_Tx_TargetCurrent,
                HM_Tx_TargetCurrent = (float)src.HM_Tx_TargetCurrent,
                // Normalize times to seconds   
                LMWaveformTime = src.LM_Waveform_Time?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
                LMWaveformAmplitude = src.LM_Waveform_Amplitude ?? Array.Empty<double>(),

                HMWaveformTime = src.HM_Waveform_Time?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
                HMWaveformAmplitude = src.HM_Waveform_Amplitude ?? Array.Empty<double>(),
                LMWaveformPeriod = header.Timing.LM_PeriodTime * 1E-6,
                HMWaveformPeriod = header.Timing.HM_PeriodTime * 1E-6,

                LPFilter_1order = src.LPFilter_1order ?? Array.Empty<double>(),

                // Gate timing (header stores microseconds) => seconds
                LM_GateOpenTime = header.ProcessedGateTimes?.LM_ChA_OpenTime?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
                LM_GateCloseTime = header.ProcessedGateTimes?.LM_ChA_CloseTime?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
                LM_GateCentreTime = header.ProcessedGateTimes?.LM_ChA_CenterTime?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),

                HM_GateOpenTime = header.ProcessedGateTimes?.HM_ChA_OpenTime?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
                HM_GateCloseTime = header.ProcessedGateTimes?.HM_ChA_CloseTime?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
                HM_GateCentreTime = header.ProcessedGateTimes?.HM_ChA_CenterTime?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),

                GateShape = header.Tapering?.ChA_WinFunc ?? 0,
                GateShapePar1 = header.Tapering?.ChA_WinFuncPar1 ?? 0,

                // Data normalization factors
                LM_DataFactor = header.InstrumentInfo.LM_DataFactor,
                HM_DataFactor = header.InstrumentInfo.HM_DataFactor,

                // Gate time compensation parameters (from instrument info, convert uSec to seconds)
                LM_GateTimeShift = header.InstrumentInfo.LM_GateTimeShift * 1e-6,
                HM_GateTimeShift = header.InstrumentInfo.HM_GateTimeShift * 1e-6,

                // Instrument information - normalize 'floatEM' to 'tTEM'
                InstrumentType = NormalizeTtemInstrumentType(header.InstrumentInfo.InstrumentType)
            };
            // Apply gate time shifts
            rxTxSpecs.LM_GateOpenTime = rxTxSpecs.LM_GateOpenTime.Select(t => t + rxTxSpecs.LM_GateTimeShift).ToArray();
            rxTxSpecs.LM_GateCloseTime = rxTxSpecs.LM_GateCloseTime.Select(t => t + rxTxSpecs.LM_GateTimeShift).ToArray();
            rxTxSpecs.LM_GateCentreTime = rxTxSpecs.LM_GateCentreTime.Select(t => t + rxTxSpecs.LM_GateTimeShift).ToArray();
            
            rxTxSpecs.HM_GateOpenTime = rxTxSpecs.HM_GateOpenTime.Select(t => t + rxTxSpecs.HM_GateTimeShift).ToArray();
            rxTxSpecs.HM_GateCloseTime = rxTxSpecs.HM_GateCloseTime.Select(t => t + rxTxSpecs.HM_GateTimeShift).ToArray();
            rxTxSpecs.HM_GateCentreTime = rxTxSpecs.HM_GateCentreTime.Select(t => t + rxTxSpecs.HM_GateTimeShift).ToArray();

            // For legacy files, trim waveform data to start from LM_OnTime and HM_OnTime
            if (header.Meta.Version_Major < 2)
            {
                TrimWaveformForLegacy(rxTxSpecs, header.Timing.LM_OnTime, header.Timing.HM_OnTime);
            }

            return rxTxSpecs;
        }

        /// <summary>
        /// Trims the LM and HM waveforms of legacy files so they start at the respective on-time.
        /// Removes all data before the threshold time.
        /// </summary>
        private static void TrimWaveformForLegacy(TEMImager.Services.RxTxSpecs rxTxSpecs, int lmOnTimeUs, int hmOnTimeUs)
        {
            // Trim LM waveform: remove data before LM_OnTime
            // Note: LM_ChA_OpenTime already has LM_OnTime subtracted in STB file
            if (rxTxSpecs.LMWaveformTime != null && rxTxSpecs.LMWaveformAmplitude != null && 
                rxTxSpecs.LMWaveformTime.Length == rxTxSpecs.LMWaveformAmplitude.Length)
            {
                // The on-time in microseconds becomes a negative threshold in seconds, for example
                // 500 µs gives -5e-4 s. Times before it are removed.
                var lmThreshold = -(lmOnTimeUs * 1e-6);
                var (lmTrimmedTimes, lmTrimmedAmplitudes) = TrimWaveformArraysCopy(rxTxSpecs.LMWaveformTime, rxTxSpecs.LMWaveformAmplitude, lmThreshold);
                                                               
                // Assign trimmed copies explicitly
                rxTxSpecs.LMWaveformTime = lmTrimmedTimes;
                rxTxSpecs.LMWaveformAmplitude = lmTrimmedAmplitudes;
            }
            
            // Trim HM waveform: remove data before HM_OnTime
            // Note: HM_ChA_OpenTime already has HM_OnTime subtracted in STB file
            if (rxTxSpecs.HMWaveformTime != null && rxTxSpecs.HMWaveformAmplitude != null &&
                rxTxSpecs.HMWaveformTime.Length == rxTxSpecs.HMWaveformAmplitude.Length)
            {
                var hmThreshold = -(hmOnTimeUs * 1e-6);
                var (hmTrimmedTimes, hmTrimmedAmplitudes) = TrimWaveformArraysCopy(rxTxSpecs.HMWaveformTime, rxTxSpecs.HMWaveformAmplitude, hmThreshold);
                                                               
                // Assign trimmed copies explicitly
                rxTxSpecs.HMWaveformTime = hmTrimmedTimes;
                rxTxSpecs.HMWaveformAmplitude = hmTrimmedAmplitudes;
            }
        }

        /// <summary>
        /// Helper method to trim waveform arrays and return trimmed copies.
        /// Removes all data before the specified threshold time.
        /// </summary>
        private static (double[] times, double[] amplitudes) TrimWaveformArraysCopy(double[] timeArray, double[] amplitudeArray, double thresholdTime)
        {
            // Mismatched or missing arrays are returned as they are, with nulls replaced by empty
            // arrays.
            if (timeArray == null || amplitudeArray == null || timeArray.Length != amplitudeArray.Length)
            {
                return (timeArray ?? Array.Empty<double>(), amplitudeArray ?? Array.Empty<double>());
            }
            
            // Find index of first element >= thresholdTime
            int thresholdIndex = Array.FindIndex(timeArray, time => time >= thresholdTime);
            
            // If index is 0 or -1, return originals unchanged
            if (thresholdIndex <= 0)
            {
                return (timeArray, amplitudeArray);
            }
            
            // Create trimmed copies (remove all elements from 0 to thresholdIndex-1)
            int trimmedLength = timeArray.Length - thresholdIndex;
            double[] trimmedTimes = new double[trimmedLength];
            double[] trimmedAmplitudes = new double[trimmedLength];

            Array.Copy(timeArray, thresholdIndex, trimmedTimes, 0, trimmedLength);
            Array.Copy(amplitudeArray, thresholdIndex, trimmedAmplitudes, 0, trimmedLength);

            return (trimmedTimes, trimmedAmplitudes);
        }


        // ------------------ Helpers ------------------

        /// <summary>
        /// Assign line number based on timestamp using line segments
        /// </summary>
        private static int AssignLineNumber(DateTime ts, List<LineSegment> segments)
        {
            if (segments == null || segments.Count == 0)
            {   // No LineFile given - fallback to 1
                return 1;
            }

            foreach (var seg in segments)
            {
                // Window bounds are inclusive at both ends with no tolerance. A timestamp in no
                // window falls back to the first segment's line.
                if (ts >= seg.StartTime && ts <= seg.EndTime)
                {
                    return seg.LineNumber;
                }
            }

            // fallback: under segmented case - return first line number
            return segments.First().LineNumber;
        }

        /// <summary>
        /// Assign line number using .stb segments with a time tolerance (±seconds) to mirror .cel behavior.
        /// Returns the matching line number if within [start - tol, end + tol], otherwise -1.
        /// </summary>
        private static int AssignLineNumber(DateTime ts, List<LineSegment> segments, double toleranceSeconds)
        {
            // Without segments this returns 1 rather than -1, so nothing is dropped.
            if (segments == null || segments.Count == 0)
                return 1; // fallback to 1 if no .stb segments

            var tol = TimeSpan.FromSeconds(Math.Max(0, toleranceSeconds));
            foreach (var seg in segments)
            {
                // The first segment in list order wins when windows overlap. For a segment from
                // 100 s to 400 s, times from 99.5 s to 400.5 s match.
                if (ts >= (seg.StartTime - tol) && ts <= (seg.EndTime + tol))
                    return seg.LineNumber;
            }
            return -1; // Not contained in .stb window
        }

        // Auto-segmentation into fixed time windows separated by a gap; empty windows create no line
        private static List<LineSegment> GenerateAutoSegmentsFromMaterialized(
            List<(Datastack ds, double utmX, double utmY, string utmZone, double lat, double lon, DateTime ts, double utmZ)> materialized,
            int startLineNumber,
            TimeSpan segmentLength,
            TimeSpan segmentGap)
        {
            var segments = new List<LineSegment>();
            // A null or empty input returns an empty list, which the caller replaces with one
            // covering segment.
            if (materialized == null || materialized.Count == 0)
                return segments;

            // Ensure chronological order by GPS timestamp
            var sorted = materialized.OrderBy(m => m.ts).ToList();

            // Start at the first GPS timestamp
            var rangeStart = sorted.First().ts;
            var rangeEnd = sorted.Last().ts;

            int lineNum = Math.Max(1, startLineNumber);

            var winStart = rangeStart;
            // Windows are inclusive [start, start + length]. Samples strictly between one window's
            // end and the next start belong to no window and are later dropped, unless within the
            // 0.5 s tolerance of a segment boundary.
            while (winStart <= rangeEnd)
            {
                var winEnd = winStart + segmentLength;

                // Count samples within [winStart, winEnd]
                var secItems = sorted.Where(x => x.ts >= winStart && x.ts <= winEnd).ToList();

                //do not create line when no GPS data was collected!!
                if (secItems.Count > 0) {
                    // Segment bounds are the first and last sample times inside the window, not
                    // the window edges. A window with one sample gives a zero-length segment.
                    var first = secItems.First();
                    var last = secItems.Last();
                    segments.Add(new LineSegment
                    {
                        LineNumber = lineNum,
                        StartTime = AsUtc(first.ts),
                        EndTime = AsUtc(last.ts),
                        StartLatitude = first.lat,
                        StartLongitude = first.lon,
                        EndLatitude = last.lat,
                        EndLongitude = last.lon,
                        IsValid = true
                    });

                    lineNum++;
                }

                // advance by segment length + gap (always)
                winStart = winEnd + segmentGap;
            }

            return segments;
        }

        private static DateTime MedianDateTime(DateTime[] arr)
        {
            // An empty or null array returns DateTime.MinValue.
            if (arr == null || arr.Length == 0) return DateTime.MinValue;
            var sorted = arr.OrderBy(x => x).ToArray();
            int n = sorted.Length;
            if (n == 1) return sorted[0];
            if (n % 2 == 0)
            {
                // lower-middle for stability
                return sorted[(n / 2) - 1];
            }
            return sorted[n / 2];
        }

        private static int LowerBoundDateTime(DateTime[] sortedAscending, DateTime value)
        {
            // Returns the first index whose time is not earlier than value, or the array length if
            // every element is earlier; the array must be ascending.
            int lo = 0, hi = sortedAscending.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sortedAscending[mid] < value) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// No clamping: t outside [0, 1] extrapolates along the line through a and b.
        /// </summary>
        private static double LerpDouble(double a, double b, double t) => a + (b - a) * t;

        /// <summary>
        /// Both channels are handled independently; a null station is ignored.
        /// </summary>
        private static void InflateStdNearSignReversal(TEMImager.Services.StationStackData station)
        {
            if (station == null)
            {
                return;
            }

            station.LM_VoltageValues_STD = ApplySignReversalStdInflation(station.LM_VoltageValues, station.LM_VoltageValues_STD);
            station.HM_VoltageValues_STD = ApplySignReversalStdInflation(station.HM_VoltageValues, station.HM_VoltageValues_STD);
        }

        private static double[] ApplySignReversalStdInflation(double[] voltages, double[] std)
        {
            const double tolerance = 1e-18;
            const double baseStd = 0.03;

            if (voltages == null || voltages.Length == 0)
            {
                return std;
            }

            if (std == null)
            {
                // A missing STD gets a constant 0.03 per gate so the floors below have an array to
                // raise.
                std = Enumerable.Repeat(baseStd, voltages.Length).ToArray();
            }
            else if (std.Length != voltages.Length)
            {
                // STD arrays longer than the voltage array are truncated, and shorter ones are
                // padded with 0.03.
                var alignedStd = new double[voltages.Length];
                var shared = Math.Min(std.Length, voltages.Length);
                if (shared > 0)
                {
                    Array.Copy(std, alignedStd, shared);
                }

                for (int i = shared; i < voltages.Length; i++)
                {
                    alignedStd[i] = baseStd;
                }

                std = alignedStd;
            }

            // Only the first sign change is treated; later crossings in the same channel keep
            // their STD.
            var crossingIndex = FindFirstSignChangeIndex(voltages, tolerance);
            if (!crossingIndex.HasValue)
            {
                return std;
            }

            var i0 = crossingIndex.Value;

            // Floors fall off with distance from the crossing: 0.2 at the crossing gate, 0.15 at
            // ±1, 0.1 at ±2, 0.07 at ±3 and 0.05 at ±4. Values already above a floor are left
            // unchanged.
            InflateStdAtIndex(std, i0, 0.2);
            InflateStdAtIndex(std, i0 - 1, 0.15);
            InflateStdAtIndex(std, i0 + 1, 0.15);
            InflateStdAtIndex(std, i0 - 2, 0.1);
            InflateStdAtIndex(std, i0 + 2, 0.1);
            InflateStdAtIndex(std, i0 - 3, 0.07);
            InflateStdAtIndex(std, i0 + 3, 0.07);
            InflateStdAtIndex(std, i0 - 4, 0.05);
            InflateStdAtIndex(std, i0 + 4, 0.05);

            return std;
        }

        private static int? FindFirstSignChangeIndex(double[] values, double tolerance = 1e-18)
        {
            int lastSign = 0;
            for (int i = 0; i < values.Length; i++)
            {
                // Values within the tolerance of zero, and NaN, are skipped entirely. For example,
                // [0, 2, 0, -1] returns 3.
                var sign = SignWithTolerance(values[i], tolerance);
                if (sign == 0)
                {
                    continue;
                }

                if (lastSign == 0)
                {
                    lastSign = sign;
                    continue;
                }

                // Returns the index of the first value whose sign differs from the first non-zero
                // sign seen.
                if (sign != lastSign)
                {
                    return i;
                }
            }

            return null;
        }

        private static int SignWithTolerance(double value, double tolerance)
        {
            // NaN counts as zero, so it can neither start nor trigger a sign change.
            if (double.IsNaN(value))
            {
                return 0;
            }

            if (Math.Abs(value) <= tolerance)
            {
                return 0;
            }

            return value > 0 ? 1 : -1;
        }

        private static void InflateStdAtIndex(double[] std, int index, double floor)
        {
            // Indices outside the array, such as crossing - 3 near the first gate, are ignored.
            if (std == null || index < 0 || index >= std.Length)
            {
                return;
            }

            // A NaN, infinite or negative STD is reset before flooring, so it ends up exactly at
            // the floor.
            if (!double.IsFinite(std[index]) || std[index] < 0)
            {
                std[index] = 0;
            }

            if (std[index] < floor)
            {
                std[index] = floor;
            }
        }

        private static bool IsTem2GoTxUnmerged(string filename)
        {
            // Case-insensitive suffix test on the full file name.
            return filename.EndsWith("_Tx.stb", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTem2GoRxUnmerged(string filename)
        {
            return filename.EndsWith("_Rx.stb", StringComparison.OrdinalIgnoreCase);
        }

        private static List<string> FindMissingTem2GoMergedBasenames(
            IEnumerable<string> mergedFiles,
            IEnumerable<string> txUnmergedFiles,
            IEnumerable<string> rxUnmergedFiles)
        {
            // Merged base names are the file names without extension, compared case-insensitively
            // with the unmerged base names.
            var mergedBasenames = mergedFiles
                .Select(Path.GetFileNameWithoutExtension)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var unmergedBaseNames = txUnmergedFiles
                .Select(TryGetTem2GoUnmergedBaseName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var rxBasenames = rxUnmergedFiles
                .Select(TryGetTem2GoUnmergedBaseName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A base name is reported only when both its _Tx and _Rx files exist and no merged
            // file of that name was found.
            return unmergedBaseNames
                .Where(baseName => rxBasenames.Contains(baseName) && !mergedBasenames.Contains(baseName))
                .OrderBy(baseName => baseName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string TryGetTem2GoUnmergedBaseName(string filePath)
        {
            var stem = Path.GetFileNameWithoutExtension(filePath);
            // Stems of three characters or fewer, such as "_Tx" alone, yield no base name.
            if (string.IsNullOrWhiteSpace(stem) || stem.Length <= 3)
            {
                return null;
            }

            if (stem.EndsWith("_Tx", StringComparison.OrdinalIgnoreCase) || stem.EndsWith("_Rx", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the three-character suffix, for example "L1_Rx" gives "L1".
                return stem.Substring(0, stem.Length - 3);
            }

            return null;
        }

        private static double? TryGetAverageHmCurrent(IEnumerable<Datastack> stacks)
        {
            // Uses absolute HM currents and ignores NaN and infinite values, so a negative sign
            // does not pull the average down.
            var hmCurrents = stacks
                .Where(ds => ds != null && ds.HighMoment)
                .Select(ds => (double)ds.TxCurrent)
                .Select(Math.Abs)
                .Where(value => !double.IsNaN(value) && !double.IsInfinity(value))
                .ToList();

            // A file without HM stacks returns null, and the caller then issues no low-current
            // warning.
            if (hmCurrents.Count == 0)
            {
                return null;
            }

            return hmCurrents.Average();
        }

        private static void AddSkippedFileWarnings(List<string> warnings, IEnumerable<string> skippedFiles)
        {
            // Each skipped reason keeps its file name and is prefixed so callers can show them as
            // warnings.
            warnings.AddRange(skippedFiles.Select(file => $"Skipped STB file: {file}"));
        }

        private static (bool isOk, Header header, List<Datastack> surveyStacks, string errMessage) ReadStb(string stbPath, List<LineSegment> segments)
        {
            try
            {
                if (!File.Exists(stbPath)) return (false, null, new List<Datastack>(), $"Missing file: {stbPath}");
                // 1) Read the STB directly
                ProtocolMessageCollection pmc;
                // Protocol messages returned alongside the file are not inspected in this method.
                var stb = STBFile.Read(stbPath, out pmc);
                if (stb == null) return (false, null, new List<Datastack>(), $"Failed to read STB: {stbPath}");

                // 2) Collect all stacks
                var collected = stb.AllDatastacks?.ToList() ?? new List<Datastack>();

                // 3) Apply timestamp corrections to all datastacks BEFORE any filtering:
                //  shift the GPSStart time by half a stack (LM/HM period and stack size)
                var surveyStacks = collected;
                // Each GPSStart.Time is relabeled UTC and moved forward by half its channel's
                // stack duration, mutating the datastack objects. The import later subtracts the
                // same half again to recover the recorded fix time.
                if (stb.Header?.Timing != null)
                {
                    double lmHalfStackSeconds = (stb.Header.Timing.LM_PeriodTime * 1e-6) * (stb.Header.Timing.LM_StackSize / 2.0);
                    double hmHalfStackSeconds = (stb.Header.Timing.HM_PeriodTime * 1e-6) * (stb.Header.Timing.HM_StackSize / 2.0);

                    foreach (var ds in collected)
                    {
                        // Stacks with a MinValue time are left unshifted.
                        if (ds.GPSStart != null && ds.GPSStart.Time != DateTime.MinValue)
                        {
                            var ts = AsUtc(ds.GPSStart.Time);
                            var half = ds.HighMoment ? hmHalfStackSeconds : lmHalfStackSeconds;
                            ds.GPSStart.Time = ts.AddSeconds(half);
                        }
                    }
                }

                // 4) Optional filtering by segment time windows
                if (segments != null && segments.Count > 0)
                {
                    // Filter stacks that fall within segment time windows (segments already normalized as DateTime or parsed in UTC)
                    var tol = TimeSpan.FromSeconds(Math.Max(0, LineTimeToleranceSeconds));
                    surveyStacks = collected.Where(ds =>
                    {
                        var ts = ds.GPSStart?.Time ?? DateTime.MinValue;
                        if (ts != DateTime.MinValue) ts = AsUtc(ts);
                        if (ts == DateTime.MinValue)
                            return false;
                        return segments.Any(seg => ts >= (seg.StartTime - tol) && ts <= (seg.EndTime + tol));
                    }).ToList();
                }
                
                // A header without stacks counts as a failed read, so empty files are skipped with
                // the reason "Not Ok".
                if (stb.Header == null || surveyStacks.Count == 0)
                    return (false, null, new List<Datastack>(), "Not Ok");

                return (true, stb.Header, surveyStacks, "OK");
            }
            catch (Exception ex)
            {
                // Any exception while reading becomes a not-OK result carrying the exception
                // message as the skip reason.
                return (false, null, new List<Datastack>(), ex.Message);
            }
        }

        internal static bool Tolerance(
            (double X, double Y, double Z) a,
            (double X, double Y, double Z) b,
            double tol = 1e-6)
        {
            // Per-axis absolute comparison, inclusive of the tolerance; all three axes must pass.
            return Math.Abs(a.X - b.X) <= tol &&
                   Math.Abs(a.Y - b.Y) <= tol &&
                   Math.Abs(a.Z - b.Z) <= tol;
        }

        // Helper GPS null-safe / finite checks
        internal static bool IsValidGps(STBReaderNET.STB.GPS gps)
            => gps != null && gps.Latitude != 0 && gps.Longitude != 0;
    }
}
