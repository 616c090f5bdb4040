/*
 * Imports a directory tree of STB recordings, each with an optional same-named .stn key=value
 * sidecar, into the project service. ImportAsync handles each file in turn. It reads the file,
 * checks the instrument type, resolves the line number and the station location, and derives specs
 * from the header, caching them by a SHA-256 header signature. It then builds one raw record per
 * datastack and one averaged station record through BuildStationStack, MeanPerGateFiltered,
 * ComputeRelativeStdArray and InflateStdNearSignReversal. After the loop it accumulates profile
 * distances per line, adds everything between StartImportTracking and StopImportTracking, upserts
 * survey lines and saves. The UTM zone pinned on LatLngUTMConverter is static state shared by
 * every file processed.
 */
using System;
using System.Data;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Win32;
using STBReaderNET.Protocol;
using STBReaderNET.STB;
using TEMImager.Services;
using TEMImage_Beta.Processing;

namespace TEMImager.DataImport
{
	/// <summary>
	/// STB Importer for STEM instruments
	/// </summary>
	public class STEMImporter
	{
		private readonly TEMDataBaseService _db;
		/// <summary>
		/// Project state that ImportAsync reads for existing stations, lines and specs before
		/// importing, and writes every new raw stack, station stack, survey line and specs entry
		/// into.
		/// </summary>
		private readonly TEMProjectService _project;

		public STEMImporter(TEMDataBaseService db, TEMProjectService project)
		{
			_db = db;
			_project = project;
		}

		private record StnMeta(string Project, int LineNo, int StationNo, double Latitude, double Longitude, double? Heading, string Notes, bool UseLocal, double LocalX, double LocalY, double LocalZ);

		/// <summary>
		/// Returns a summary string plus raw-stack, station and line counts; every early return
		/// reports zero counts and saves nothing. Line conflicts are resolved in priority order:
		/// renumberConflictingLines first, then importIntoExistingLines, otherwise the file is
		/// skipped. projectAwareLineRemap is applied before the conflict check. A non-STEM file
		/// aborts the whole call, even after earlier files were processed, because nothing is added
		/// to the project until after the loop.
		/// </summary>
		public async Task<(string Result, int RawStacks, int StationStacks, int LinesUpserted)> ImportAsync(string directory, string activeProjectName, bool renumberConflictingLines = false, IProgress<(int percent, string message)> progress = null, bool importIntoExistingLines = false, IReadOnlyDictionary<string, int> projectAwareLineRemap = null)
		{
			// One converter instance is reused for per-datastack UTM coordinates, zone detection
			// and the profile-distance pass after the loop.
			LatLngUTMConverter utmConverter = new LatLngUTMConverter("WGS 84");

			// Cache for specs per header signature
			Dictionary<string, RxTxSpecs> headerSig_to_RxTxSpecs = new Dictionary<string, RxTxSpecs>(StringComparer.Ordinal);
			// Both caches are keyed by the hex signature from ComputeHeaderSignature. The second
			// keeps the result of EnsureRxTxSpecsAsync, so the project is asked once per distinct
			// header rather than once per file.
			Dictionary<string, RxTxSpecsInfo> headerSig_to_RxTxSpecsInfo = new Dictionary<string, RxTxSpecsInfo>(StringComparer.Ordinal);

			// Blank or missing directories stop here before any project data is loaded.
			if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
				return ($"Directory not found: {directory}", 0, 0, 0);

			// Ensure existing station IDs are in memory to avoid duplicates across batches.
			try
			{
				// Loads the project only when nothing is loaded yet, so the existing station IDs
				// and line numbers below reflect stored data. A failed load is swallowed, and
				// conflict checks then run against whatever is already in memory.
				if (!_project.IsDataLoaded && !string.IsNullOrWhiteSpace(activeProjectName))
				{
					progress?.Report((30, "Loading existing project data..."));
					await _project.LoadProjectDataAsync(activeProjectName);
				}
			}
			catch { /* non-fatal if load fails; we'll still upsert */ }

			// existingStationIds grows during the run (a station ID is added after each imported
			// file), so later files in the same import also avoid collisions. existingLineNumbers
			// grows only with newly allocated renumbering targets.
			var existingStationIds = _project.StationStackData.Select(s => s.StationId).ToHashSet();
			var existingLineNumbers = _project.SurveyLines.Select(l => l.LineNumber).ToHashSet();
			var lineRemap = new Dictionary<int, int>();
			// First candidate for renumbering: with existing lines {3, 7} it starts at 8; with no
			// lines it starts at 1.
			int nextLineNumber = existingLineNumbers.Any() ? existingLineNumbers.Max() + 1 : 1;

			// Determine UTM zone to use (from active project specs if available; default 32N)
			var projectSpec = _project.RxTxSpecs.FirstOrDefault(r => r.RxTxSpecs != null && r.RxTxSpecs.UTMZone > 0 && !string.IsNullOrWhiteSpace(r.RxTxSpecs.UTMZoneLetter));
			// Default zone for local-coordinate files is taken from the first project spec with a
			// positive zone and a non-blank letter, otherwise 32 N. The non-local branch ignores
			// it and uses the pinned or detected zone.
			int UTMZone = projectSpec?.RxTxSpecs?.UTMZone ?? 32;
			string UTMZoneLetter = projectSpec?.RxTxSpecs?.UTMZoneLetter ?? "N";
			if (UTMZone == 0) UTMZone = 32;
			if (string.IsNullOrWhiteSpace(UTMZoneLetter)) UTMZoneLetter = "N";

			var rawStacksToSave = new List<RawStackData>();
			var stackAveragesToSave = new List<StationStackData>();

			progress?.Report((35, "Scanning for STB files..."));

			// Recursive search, sorted case-insensitively by full path, so processing order, the
			// fallback station numbering and the first-seen header per signature are repeatable.
			var stbPaths = Directory.EnumerateFiles(directory, "*.stb", SearchOption.AllDirectories)
								   .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
								   .ToList();
			if (stbPaths.Count == 0)
				return ($"No .stb files found {directory}", 0, 0, 0);

			progress?.Report((40, $"Found {stbPaths.Count} STB files"));

			// Track files without matching .stn (reported at end)
			var missingStnCounter = 0;
			var missingStnFiles = 0;
			var missingStnEntries = new List<string>();
			
			// Track files that were skipped because their line number already exists
			var skippedLineFiles = new List<string>();
			var skippedLineNumbers = new HashSet<int>();
			var appendedExistingLines = new HashSet<int>();

			var errors = new List<string>();
			int totalRawStackCount = 0;
			var importedLineNumbers = new HashSet<int>();
			var missingLocationFiles = new List<string>();
			// firstGeometry and latestGeometry (declared below) take the Tx loop and Rx coil
			// positions of the first file that has both; every later file is compared against
			// those two reference points.
			var geometryWarningFiles = new List<string>();
			(double Tx, double Rx, double Gap)? firstGeometry = null;
			(double Tx, double Rx, double Gap)? latestGeometry = null;

			int processed = 0;
			int totalFiles = stbPaths.Count;
			foreach (var stbPath in stbPaths)
			{
				processed++;
				// Maps file progress onto 45–75 percent: with 10 files, file 5 reports 45 + 15 =
				// 60 and the last file reports 75.
				int percent = 45 + (int)(30.0 * processed / totalFiles); // 45% to 75%
				progress?.Report((percent, $"Processing file {processed}/{totalFiles}: {Path.GetFileName(stbPath)}"));

				var fileNameWithoutExt = Path.GetFileNameWithoutExtension(stbPath);
				// The sidecar must sit in the same folder with the same base name, e.g. A12.stb
				// pairs with A12.stn.
				var stnPath = Path.Combine(Path.GetDirectoryName(stbPath)!, fileNameWithoutExt + ".stn");

				StnMeta meta = null;
				if (File.Exists(stnPath))
				{
					// A parse failure returns null after logging an error. The file then falls
					// into the missing-.stn fallback below but is not listed in missingStnEntries.
					meta = ParseStn(stnPath, errors);
				}
				else
				{
					missingStnEntries.Add(Path.GetFileName(stbPath));
				}

				STBFile stb = null;
				try
				{
					// The protocol message collection returned by the reader is not used.
					stb = STBFile.Read(stbPath, out ProtocolMessageCollection protocolMessageCollection);
				}
				catch (Exception ex)
				{
					errors.Add($"Failed to read STB {Path.GetFileName(stbPath)}: {ex.Message}");
					continue;
				}

				if (stb == null)
				{
					errors.Add($"Failed to read STB: {Path.GetFileName(stbPath)}");
					continue;
				}
				var header = stb.Header;
				var instType = header?.InstrumentInfo?.InstrumentType ?? string.Empty;
				// STEMP and xTEM become STEM and are written back into the header before the
				// signature and specs are derived, so headers that differ only by these aliases
				// hash alike.
				var normalizedType = NormalizeInstrumentType(instType);
				if (header?.InstrumentInfo != null && !string.IsNullOrEmpty(normalizedType))
					header.InstrumentInfo.InstrumentType = normalizedType;
				// An empty instrument type is accepted. Any other non-STEM type ends the import
				// immediately with only that message.
				if (!string.IsNullOrEmpty(normalizedType) && !string.Equals(normalizedType, "STEM", StringComparison.OrdinalIgnoreCase))
				{
					return ($"wrong instrument type: {instType}", 0, 0, 0);
				}

				var stacks = stb.AllDatastacks?.ToList() ?? new List<Datastack>();
				// For SaveStackType 2 the first element of each non-tapered value and STD array is
				// dropped in place (e.g. 21 values become 20). Every later use of the datastacks
				// sees the trimmed arrays.
				if (header != null && header.SaveStackType == 2u)
				{
					foreach (var datastack in stacks)
					{
						if (datastack.Non_TaperedData != null && datastack.Non_TaperedData.Length > 0)
							datastack.Non_TaperedData = datastack.Non_TaperedData.Skip(1).ToArray();

						if (datastack.Non_TaperedSTD != null && datastack.Non_TaperedSTD.Length > 0)
							datastack.Non_TaperedSTD = datastack.Non_TaperedSTD.Skip(1).ToArray();
					}
				}

				// Checked after trimming, so a file whose datastack collection is empty is logged
				// and skipped.
				if (stacks.Count == 0)
				{
					errors.Add($"No datastacks in {Path.GetFileName(stbPath)}");
					continue;
				}

				// Validate Rx/Tx geometry consistency per file and warn if it varies by more than 1mm
				try
				{
					var txLoopPos = header?.RxTxSpecs?.TxLoop_XYZPos;
					var rxCoilPos = header?.RxTxSpecs?.RxCoil_XYZPos;
					// Files before the first one with complete geometry get no warning. Once a
					// reference exists, a file missing either position only produces a warning.
					if (!firstGeometry.HasValue && txLoopPos.HasValue && rxCoilPos.HasValue)
					{
						var txLoopVector = txLoopPos.Value;
						var rxCoilVector = rxCoilPos.Value;
						firstGeometry = (txLoopVector.X, txLoopVector.Y, txLoopVector.Z);
						latestGeometry = (rxCoilVector.X, rxCoilVector.Y, rxCoilVector.Z);
					}
					else if (firstGeometry.HasValue)
					{
						if (!txLoopPos.HasValue || !rxCoilPos.HasValue)
						{
							geometryWarningFiles.Add($"Missing Rx/Tx geometry in {Path.GetFileName(stbPath)}; continuing import.");
						}
						else
						{
							var txLoopVector = txLoopPos.Value;
							var rxCoilVector = rxCoilPos.Value;
							var txLoop = (txLoopVector.X, txLoopVector.Y, txLoopVector.Z);
							var rxCoil = (rxCoilVector.X, rxCoilVector.Y, rxCoilVector.Z);
							// Each axis must match within AreClose's 0.001 tolerance. A mismatch
							// adds a warning line but does not stop the file from importing.
							if (!AreClose(firstGeometry.Value, txLoop) || !AreClose(latestGeometry.Value, rxCoil))
								geometryWarningFiles.Add($"Geometry mismatch in {Path.GetFileName(stbPath)}; continuing import.");
						}
					}
				}
				catch { /* ignore geometry warning errors */ }

				// Adjust datastack times by adding cycle half-period offset (time_stack += time_period_us*1e-6*(stack_size/2) per stack type)
				try
				{
					var timing = header?.Timing;
					if (timing != null)
					{
						// Half a stack's duration in seconds: a period of 1000 µs with stack size
						// 50 gives 0.001 × 25 = 0.025 s. HM and LM stacks use their own timing.
						double lmOffsetSec = (timing.LM_PeriodTime * 1e-6) * (timing.LM_StackSize / 2.0);
						double hmOffsetSec = (timing.HM_PeriodTime * 1e-6) * (timing.HM_StackSize / 2.0);
						foreach (var ds in stacks)
						{
							var g = ds.GPSStart;
							// Unset times (DateTime.MinValue) are left alone. SpecifyKind relabels
							// the value as UTC without converting it, and the shifted time is
							// written back into GPSStart, so all later timestamps include the
							// offset.
							if (g != null && g.Time != DateTime.MinValue)
							{
								var baseTime = DateTime.SpecifyKind(g.Time, DateTimeKind.Utc);
								g.Time = baseTime.AddSeconds(ds.HighMoment ? hmOffsetSec : lmOffsetSec);
							}
						}
					}
				}
				catch { /* ignore time adjustment errors */ }

				// Calculate timestamp for the station (median of datastack times)
				var validTimestamps = stacks.Select(s => s.GPSStart?.Time ?? DateTime.MinValue).Where(t => t != DateTime.MinValue).ToArray();
				// Takes the upper middle of the sorted valid times: with 4 times it is index 2,
				// the third. With no valid time the station is stamped with the current UTC time.
				DateTime stationTimestamp = validTimestamps.Length > 0 ? validTimestamps.OrderBy(t => t).ElementAt(validTimestamps.Length / 2) : DateTime.UtcNow;

				// Without STN metadata, fall back to GPS from datastacks
				if (meta == null)
				{
					// The first datastack with any GPSStart is used even if its coordinates are
					// invalid. Zero coordinates then rely on a datastack with valid GPS to pass
					// the location check below.
					var firstGps = stacks.FirstOrDefault(s => s.GPSStart != null)?.GPSStart;
					var fallbackLat = firstGps?.Latitude ?? 0.0;
					var fallbackLon = firstGps?.Longitude ?? 0.0;
					var stationNo = ++missingStnCounter;
					meta = new StnMeta(string.Empty, 9999, stationNo, fallbackLat, fallbackLon, null, "Missing .stn", false, 0, 0, 0);
				}

				// The hint remap is looked up with the project-and-line key from the sidecar; the
				// result still goes through the conflict check.
				var actualLineNumber = meta.LineNo;
				if (projectAwareLineRemap != null &&
					projectAwareLineRemap.TryGetValue(BuildProjectLineKey(meta.Project, actualLineNumber), out var remappedHintLine))
				{
					actualLineNumber = remappedHintLine;
				}
				// Only lines that existed before the run (plus renumbering targets) count as
				// conflicts, so several files for the same new line all pass through.
				if (existingLineNumbers.Contains(actualLineNumber))
				{
					if (renumberConflictingLines)
					{
						if (!lineRemap.TryGetValue(actualLineNumber, out var newLine))
						{
							do
							{
								newLine = nextLineNumber++;
							}
							while (existingLineNumbers.Contains(newLine) || importedLineNumbers.Contains(newLine));
							lineRemap[actualLineNumber] = newLine;
							existingLineNumbers.Add(newLine);
						}
						// Override StationId so it reflects the new line number.
						actualLineNumber = newLine;
					}
					else if (importIntoExistingLines)
					{
						// The file keeps its line number and its stations join the existing line;
						// suffixing below avoids station ID clashes.
						appendedExistingLines.Add(actualLineNumber);
					}
					else
					{
						// Skip files that belong to a line number already present in the project when renumbering is disabled.
						skippedLineNumbers.Add(actualLineNumber);
						skippedLineFiles.Add(Path.GetFileName(stbPath));
						continue;
					}
				}

				// A file needs either a usable sidecar location (local flag or valid coordinates)
				// or at least one datastack with valid GPS; otherwise it is listed as missing
				// location and skipped.
				bool hasStnLocation = meta.UseLocal || IsValidGPS(meta.Latitude, meta.Longitude);
				bool hasGpsTrace = stacks.Any(s => s?.GPSStart != null && IsValidGPS(s.GPSStart.Latitude, s.GPSStart.Longitude));
				if (!hasStnLocation && !hasGpsTrace)
				{
					missingLocationFiles.Add(Path.GetFileName(stbPath));
					continue;
				}

				// Ensure station ID does not collide with an existing station (e.g., same line reused)
				var stationId = $"{actualLineNumber}_{meta.StationNo.ToString("D5", CultureInfo.InvariantCulture)}";
				var suffix = 0;
				while (existingStationIds.Contains(stationId) || stackAveragesToSave.Any(s => s.StationId == stationId))
				{
					suffix++;
					stationId = $"{actualLineNumber}_{(meta.StationNo + suffix).ToString("D5", CultureInfo.InvariantCulture)}";
				}
				if (suffix > 0)
				{
					meta = meta with { StationNo = meta.StationNo + suffix };
				}

				// Get or create specs for this file
				var headerSig = header != null ? ComputeHeaderSignature(header) : string.Empty;
				// The signature above serializes the header without nulls, while this raw JSON
				// keeps them; the raw JSON is only handed to EnsureRxTxSpecsAsync. Specs are
				// rebuilt for every file even when the signature is cached.
				var rawJson = header != null ? Newtonsoft.Json.JsonConvert.SerializeObject(header, Newtonsoft.Json.Formatting.None) : string.Empty;
				var tempSpecs = header != null ? ConvertHeaderToServiceRxTxSpecs(header) : null;

				// Ensure UTM zone follows the actual geographic location of this file (so UTM conversion is correct)
				if (!meta.UseLocal)
				{
					// Prefer first valid GPS start, else use STN coordinates
					var gpsRef = stacks.FirstOrDefault(s => s?.GPSStart != null && IsValidGPS(s.GPSStart.Latitude, s.GPSStart.Longitude))?.GPSStart;
					// The first datastack with valid GPS is preferred over the sidecar coordinates
					// when choosing the zone.
					var lat = gpsRef?.Latitude ?? meta.Latitude;
					var lon = gpsRef?.Longitude ?? meta.Longitude;
					if (!IsValidGPS(lat, lon))
					{
						missingLocationFiles.Add(Path.GetFileName(stbPath));
						continue;
					}
					try
					{
						// The first file that reaches this point pins its zone on the static
						// converter state, and nothing here clears it. Every later non-local
						// file's specs then carry that pinned zone even if its own point lies in
						// another zone. Zone errors are swallowed and leave the specs' zone as
						// built.
						var zoneInfo = utmConverter.convertLatLngToUtm(lat, lon);
						// If no project zone pinned for this run, pin to this file's zone
						if (!LatLngUTMConverter.PinnedZoneNumber.HasValue)
							LatLngUTMConverter.PinZone(zoneInfo.ZoneNumber, zoneInfo.ZoneLetter);

						if (tempSpecs != null)
						{
							tempSpecs.UTMZone = LatLngUTMConverter.PinnedZoneNumber ?? zoneInfo.ZoneNumber;
							tempSpecs.UTMZoneLetter = LatLngUTMConverter.PinnedZoneLetter ?? zoneInfo.ZoneLetter;
						}
					}
					catch { /* ignore zone detection errors */ }
				}
				else
				{
					// For local-coordinate files the zone only labels the specs. It comes from the
					// first datastack with valid GPS if any, else from the project default.
					var fileZone = UTMZone;
					var fileLetter = UTMZoneLetter;
					try
					{
						var firstGpsRef = stacks.FirstOrDefault(s => s?.GPSStart != null && IsValidGPS(s.GPSStart.Latitude, s.GPSStart.Longitude))?.GPSStart;
						if (firstGpsRef != null)
						{
							var zoneInfo = utmConverter.convertLatLngToUtm(firstGpsRef.Latitude, firstGpsRef.Longitude);
							fileZone = zoneInfo.ZoneNumber;
							fileLetter = zoneInfo.ZoneLetter;
						}
					}
					catch { /* ignore zone detection errors */ }

					// A zero or blank zone detected from GPS falls back to the project default.
					if (fileZone == 0) fileZone = UTMZone;
					if (string.IsNullOrWhiteSpace(fileLetter)) fileLetter = UTMZoneLetter;

					if (tempSpecs != null)
					{
						tempSpecs.UTMZone = fileZone;
						tempSpecs.UTMZoneLetter = fileLetter;
					}
				}

				RxTxSpecsInfo specsInfo = null;

				if (tempSpecs != null)
				{
					// The specs info is resolved with this file's line number only for the first
					// file of each signature. A null result is not cached, so the next file with
					// that header asks again.
					if (!headerSig_to_RxTxSpecs.ContainsKey(headerSig))
						headerSig_to_RxTxSpecs[headerSig] = tempSpecs;

					if (!headerSig_to_RxTxSpecsInfo.TryGetValue(headerSig, out specsInfo))
					{
						specsInfo = await _project.EnsureRxTxSpecsAsync(tempSpecs, actualLineNumber, null, headerSig, rawJson);
						if (specsInfo != null)
							headerSig_to_RxTxSpecsInfo[headerSig] = specsInfo;
					}
				}

				// Get specs ID for linking
				var specsId = specsInfo?.RxTxSpecsId;

				// Create RawStackData ONLY for DETAIL VIEW (all gates, not just averaged)
				foreach (var ds in stacks)
				{
					bool isHM = ds.HighMoment;
					// Without specs, gate times are empty, which the raw-stack smoothness filter
					// receives as is.
					var gateTimes = isHM ? tempSpecs?.HM_GateCentreTime ?? Array.Empty<double>() : tempSpecs?.LM_GateCentreTime ?? Array.Empty<double>();
					double[] gateValues;
					double[] gateStd;
					// The choice of array follows the same SaveStackType rule as the trimming
					// above, so raw values and station averages use the same source.
					if (header != null && header.SaveStackType == 2u)
					{
						gateValues = ds.Non_TaperedData.Select(v => (double)v).ToArray();
						gateStd = ds.Non_TaperedSTD?.Select(v => (double)v).ToArray() ?? Array.Empty<double>();
					}
					else
					{
						gateValues = ds.TaperedData.Select(v => (double)v).ToArray();
						gateStd = ds.TaperedSTD?.Select(v => (double)v).ToArray() ?? Array.Empty<double>();
					}

					// Divides by turns × loop area × current: 1 turn, 40 × 40 = 1600 m² and 2 A
					// give 3200, and every gate value is divided by it. At or below 0.2 A, or with
					// missing specs, the values stay unnormalized.
					if (tempSpecs != null && ds.TxCurrent > 0.2 && tempSpecs.NTurnsTxLoop > 0 && tempSpecs.TxLoopArea > 0.0)
					{
						var cur = tempSpecs.NTurnsTxLoop * tempSpecs.TxLoopArea * ds.TxCurrent;
						if (cur > 0)
						{
							for (int i = 0; i < gateValues.Length; i++) gateValues[i] /= cur;
						}
					}

					var inUseFlags = Array.Empty<int>();
					try
					{
						// The filter runs on current-normalized values before the data factor is
						// applied. The two moments differ only in sweep direction and upper time
						// limit (5e-5 for HM, 3e-5 for LM). If it throws, the flags stay empty.
						inUseFlags = Processing.SmoothnessFilter_rawstack(
							gateValues,
							gateTimes,
							wc_nf: isHM ? 100.0 : 100.0,
							sweep_direction: isHM ? 0 : 1,
							high_transient_direction: isHM ? 0 : 0,
							lower_time_limit: isHM ? 1e-5 : 1e-5,
							upper_time_limit: isHM ? 5e-5 : 3e-5,
							filter0: true,
							verbose: false).Select(b => b ? 1 : 0).ToArray();
					}
					catch { /* leave flags empty on filter failure */ }

					var datastackGpsTime = ds.GPSStart?.Time;
					// Each raw record uses its own offset-adjusted GPS time, or the station's
					// median time when the datastack has no GPS start.
					var timestamp = datastackGpsTime ?? stationTimestamp;

					double gpsLat = 0, gpsLon = 0, gpsX = 0, gpsY = 0, elevation = 0;

					// Local stations store zero latitude and longitude and put the sidecar's local
					// X/Y/Z where UTM easting, northing and elevation go.
					if (meta.UseLocal)
					{
						gpsLat = 0;
						gpsLon = 0;
						gpsX = meta.LocalX;
						gpsY = meta.LocalY;
						elevation = meta.LocalZ;
					}
					else
					{
						if (ds.GPSStart != null && IsValidGPS(ds.GPSStart.Latitude, ds.GPSStart.Longitude))
						{
							gpsLat = ds.GPSStart.Latitude;
							gpsLon = ds.GPSStart.Longitude;
						}
						else
						{
							// When neither the datastack GPS nor the sidecar coordinates are
							// valid, only this raw record is dropped; the other datastacks and the
							// station average still go ahead.
							if (!IsValidGPS(meta.Latitude, meta.Longitude)) continue;
							gpsLat = meta.Latitude;
							gpsLon = meta.Longitude;
						}

						// An altitude of exactly 0 is treated as missing and stored as 0.
						elevation = ds.GPSStart != null && ds.GPSStart.Altitude != 0 ? ds.GPSStart.Altitude : 0f;
						var utmLocal = utmConverter.convertLatLngToUtm(gpsLat, gpsLon);
						gpsX = utmLocal.Easting;
						gpsY = utmLocal.Northing;
					}

					// The data factor is applied to a copy: with factor 2 a normalized gate of 0.5
					// is stored as 1.0. When the factor is NaN or within 1e-12 of 1, the stored
					// values are the same array as gateValues.
					var voltageArray = gateValues;
					double dataFactorRaw = 1.0;
					if (tempSpecs != null)
					{
						dataFactorRaw = isHM ? tempSpecs.HM_DataFactor : tempSpecs.LM_DataFactor;
					}
					if (!double.IsNaN(dataFactorRaw) && Math.Abs(dataFactorRaw - 1.0) > 1e-12)
					{
						voltageArray = new double[gateValues.Length];
						for (int i = 0; i < gateValues.Length; i++)
							voltageArray[i] = gateValues[i] * dataFactorRaw;
					}

					// Raw records reuse elevation for UtmZ. The Rx coil X position becomes
					// RxTxDistance, and the Z positions give the coil heights. Profile distances
					// stay 0 here; only station records receive distances after the loop.
					RawStackData rawStack = new RawStackData
					{
						LineNumber = actualLineNumber,
						StationId = stationId,
						UtmX = gpsX,
						UtmY = gpsY,
						UtmZ = elevation,
						Latitude = gpsLat,
						Longitude = gpsLon,
						Elevation = elevation,
						Timestamp = timestamp,
						Channel = isHM ? "HM" : "LM",
						Voltage_in = ds.TxHPInVolt,
						Voltage_out = ds.TxRegOutVolt,
						Current = ds.TxCurrent,
						TxTemp = 0,
						speed = ds.GPSStart != null ? ds.GPSStart.Speed : 0f,
						GateIndex = Enumerable.Range(0, gateValues.Length).ToArray(),
						VoltageValues = voltageArray,
						VoltageValuesSTD = gateStd,
						InUseFlag = inUseFlags,
						WaterDepth = 0.0,
						RxTxDistance = tempSpecs?.RxCoilXYZPos?[0] ?? 0.0,
						RxCoilHeight = tempSpecs?.RxCoilXYZPos?[2] ?? 0.0,
						TxCoilHeight = tempSpecs?.TxLoopXYZPos?[2] ?? 0.0,
						RxTxSpecsId = specsId,

						// Calculate these values later
						ProfileDistance = 0,
						TotalSurveyDistance = 0
					};

					// Raw records are only collected here; nothing reaches the project until the
					// loop ends.
					rawStacksToSave.Add(rawStack);
					totalRawStackCount++;
				}

				// Create StationStackData with averaged voltages (for profile comparison)
				var stationStack = BuildStationStack(
					stacks,
					tempSpecs,
					actualLineNumber,
					stationId,
					stationTimestamp,
					meta,
					header != null ? (int)header.SaveStackType : 0,
					specsId);

				// BuildStationStack returns null when it finds no usable location. Raw records
				// from this file are then still saved, while the line and station ID below are
				// recorded anyway.
				if (stationStack != null)
				{
					// Applied after averaging so the sign-reversal floors sit on top of the
					// computed relative std.
					InflateStdNearSignReversal(stationStack);
					stackAveragesToSave.Add(stationStack);
				}
				// A line recorded here without any station record produces no survey line, because
				// the upsert loop skips lines with no stations.
				importedLineNumbers.Add(actualLineNumber);
				existingStationIds.Add(stationId);
			}

			// With nothing to save, a message explaining skipped lines takes precedence over the
			// generic one.
			if (rawStacksToSave.Count == 0 && stackAveragesToSave.Count == 0)
			{
				if (skippedLineNumbers.Count > 0)
					return ($"All files skipped due to already existing line numbers: {string.Join(", ", skippedLineNumbers.OrderBy(x => x))} ({skippedLineFiles.Count} file(s)).", 0, 0, 0);
				if (missingStnFiles > 0)
					return ($"DATA ALREADY IMPORTED: All stations already exist ({missingStnFiles} duplicates).", 0, 0, 0);
				return ("No valid STEM data imported.", 0, 0, 0);
			}

			// Calculate profile distances for stations
			progress?.Report((78, "Computing profile distances..."));
			try
			{
				// Distances are computed per line over this run's stations only, in timestamp
				// order, so an appended line starts again at 0. Consecutive stations at (0,0),
				// (30,40) and (30,100) give 0, 50 and 110.
				var groupedByLine = stackAveragesToSave.GroupBy(s => s.LineNumber);
				foreach (var group in groupedByLine)
				{
					var orderedStations = group.OrderBy(s => s.Timestamp).ToList();
					double cumulativeDistance = 0.0;
					for (int i = 0; i < orderedStations.Count; i++)
					{
						if (i > 0)
						{
							var ptA = orderedStations[i - 1];
							var ptB = orderedStations[i];
							bool hasDelta = false;
							double dx = 0.0, dy = 0.0;
							// Valid latitude and longitude are converted to UTM for each pair.
							// Local stations have zero coordinates, so they fall through to their
							// stored local X/Y.
							if (ptA.Latitude.HasValue && ptA.Longitude.HasValue && ptB.Latitude.HasValue && ptB.Longitude.HasValue && IsValidGPS(ptA.Latitude.Value, ptA.Longitude.Value) && IsValidGPS(ptB.Latitude.Value, ptB.Longitude.Value))
							{
								var utmA = utmConverter.convertLatLngToUtm(ptA.Latitude.Value, ptA.Longitude.Value);
								var utmB = utmConverter.convertLatLngToUtm(ptB.Latitude.Value, ptB.Longitude.Value);
								dx = utmB.Easting - utmA.Easting;
								dy = utmB.Northing - utmA.Northing;
								hasDelta = true;
							}
							else if (double.IsFinite(ptA.UtmX) && double.IsFinite(ptA.UtmY) && double.IsFinite(ptB.UtmX) && double.IsFinite(ptB.UtmY))
							{
								dx = ptB.UtmX - ptA.UtmX;
								dy = ptB.UtmY - ptA.UtmY;
								hasDelta = true;
							}

							if (hasDelta)
							{
								// Pairs with no usable coordinates add nothing, so the station
								// repeats its predecessor's distance.
								var segDist = Math.Sqrt(dx * dx + dy * dy);
								if (double.IsFinite(segDist) && segDist >= 0)
									cumulativeDistance += segDist;
							}
						}
						// Both distance fields receive the same cumulative value. An exception in
						// any group leaves the remaining stations at 0.
						orderedStations[i].ProfileDistance = cumulativeDistance;
						orderedStations[i].TotalSurveyDistance = cumulativeDistance;
					}
				}
			}
			catch { }

			progress?.Report((82, "Saving to database..."));
			// Adds and line upserts happen between StartImportTracking and StopImportTracking,
			// with the save called only after the stop; keep any new project writes inside this
			// window.
			_project.StartImportTracking();
			_project.AddRawStackDataRange(rawStacksToSave);
			_project.AddStationStackDataRange(stackAveragesToSave);

			progress?.Report((85, "Updating survey lines..."));
			// Each line's start and end come from its earliest and latest station timestamps in
			// this run. LineId is set equal to the line number, and failures are swallowed per
			// line.
			foreach (var ln in importedLineNumbers)
			{
				try
				{
					var stationsForLine = stackAveragesToSave.Where(s => s.LineNumber == ln).OrderBy(s => s.Timestamp).ToList();
					if (stationsForLine.Count == 0) continue;
					var first = stationsForLine.First();
					var last = stationsForLine.Last();
					_project.UpsertSurveyLine(new SurveyLine
					{
						LineNumber = ln,
						LineId = ln,
						StartTime = first.Timestamp,
						EndTime = last.Timestamp,
						StartUtmX = first.UtmX,
						StartUtmY = first.UtmY,
						EndUtmX = last.UtmX,
						EndUtmY = last.UtmY
					});
				}
				catch { }
			}

			progress?.Report((90, "Finalizing import..."));
			_project.StopImportTracking();
			await _project.SaveOnlyNewlyImportedDataAsync();

			progress?.Report((95, "Import complete"));
			progress?.Report((100, "Done"));
			var summaryParts = new List<string>();
			// Parts are joined with " | "; the counts returned with the text are the same
			// collection sizes reported here.
			summaryParts.Add($"OK: Imported {rawStacksToSave.Count} raw stacks and {stackAveragesToSave.Count} stations across {importedLineNumbers.Count} line(s)");
			if (renumberConflictingLines && lineRemap.Count > 0)
			{
				// Entries are sorted as strings, so "10->12" comes before "2->11".
				var remapList = lineRemap.Select(kv => $"{kv.Key}->{kv.Value}").OrderBy(s => s).ToList();
				summaryParts.Add($"Line conflicts remapped: {string.Join(", ", remapList)}");
			}
			if (appendedExistingLines.Count > 0)
			{
				summaryParts.Add($"Appended to existing line(s): {string.Join(", ", appendedExistingLines.OrderBy(x => x))}");
			}
			if (skippedLineNumbers.Count > 0)
			{
				summaryParts.Add($"Skipped existing line(s): {string.Join(", ", skippedLineNumbers.OrderBy(x => x))} ({skippedLineFiles.Count} file(s))");
			}
			// File lists are truncated to 6 entries, geometry warnings to 3 and errors to 5, with
			// an ellipsis when longer.
			if (missingStnEntries.Count > 0)
				summaryParts.Add($"Missing .stn for: {string.Join(", ", missingStnEntries.Take(6))}" + (missingStnEntries.Count > 6 ? "..." : ""));
			if (missingLocationFiles.Count > 0)
				summaryParts.Add($"Skipped {missingLocationFiles.Count} files with invalid GPS: {string.Join(", ", missingLocationFiles.Take(6))}" + (missingLocationFiles.Count > 6 ? "..." : ""));
			if (geometryWarningFiles.Count > 0)
				summaryParts.Add($"Geometry warnings: {string.Join(", ", geometryWarningFiles.Take(3))}{(geometryWarningFiles.Count > 3 ? "..." : string.Empty)}");
			if (errors.Count > 0)
			{
				string errMsg = string.Join(", ", errors.Take(5));
				if (errors.Count > 5) errMsg += ", ...";
				summaryParts.Add($"Errors ({errors.Count}): {errMsg}");
			}
			return (string.Join(" | ", summaryParts), rawStacksToSave.Count, stackAveragesToSave.Count, importedLineNumbers.Count);
		}

		/// <summary>
		/// Reads the whole file as key=value lines with case-insensitive keys. Blank lines, lines
		/// without '=' and lines starting with '=' are skipped, and a repeated key keeps its last
		/// value. "LineNo = 12" gives key LineNo and value 12. Any exception is logged and yields
		/// null.
		/// </summary>
		private StnMeta ParseStn(string path, List<string> errors)
		{
			try
			{
				var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (var line in File.ReadAllLines(path))
				{
					var trimmed = line.Trim();
					if (string.IsNullOrEmpty(trimmed)) continue;
					var idx = trimmed.IndexOf('=');
					if (idx <= 0) continue;
					var key = trimmed.Substring(0, idx).Trim();
					var val = trimmed[(idx + 1)..].Trim();
					dict[key] = val;
				}

				var project = dict.GetValueOrDefault("Project", "");
				var lineNo = int.TryParse(dict.GetValueOrDefault("LineNo", "0"), out var l) ? l : 0;
				var station = int.TryParse(dict.GetValueOrDefault("StationNo", "0"), out var s) ? s : 0;
				// Coordinates are parsed with invariant culture, so "52.1" works regardless of
				// system settings, while "52,1" falls back to 0.
				var lat = double.TryParse(dict.GetValueOrDefault("Latitude", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var la) ? la : 0.0;
				var lon = double.TryParse(dict.GetValueOrDefault("Longitude", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lo) ? lo : 0.0;
				// Heading is null when the key is absent or unparsable, instead of 0.
				double? heading = double.TryParse(dict.GetValueOrDefault("Heading", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : null;
				var notes = dict.GetValueOrDefault("Notes", "");
				bool useLocal = false;
				// Only the exact integer 1 enables local coordinates; any other value keeps GPS
				// mode.
				if (int.TryParse(dict.GetValueOrDefault("Local", "0"), out var localFlag) && localFlag == 1) useLocal = true;
				double localX = 0, localY = 0, localZ = 0;
				// A failed TryParse writes 0 into the out variable, so bad local values become 0
				// instead of keeping an earlier value.
				double.TryParse(dict.GetValueOrDefault("LocalX", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out localX);
				double.TryParse(dict.GetValueOrDefault("LocalY", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out localY);
				double.TryParse(dict.GetValueOrDefault("LocalZ", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out localZ);

				// When using local xy, drop lat/lon so we can't fall back to GPS downstream.
				if (useLocal)
				{
					lat = 0;
					lon = 0;
				}

				return new StnMeta(project, lineNo, station, lat, lon, heading, notes, useLocal, localX, localY, localZ);
			}
			catch (Exception ex)
			{
				errors.Add($"Parse error {Path.GetFileName(path)}: {ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// Splits the datastacks by moment and normalizes each one by transmitter moment and data
		/// factor. It averages them per gate with MeanPerGateFiltered and derives relative std from
		/// the same kept values. Smoothness flags are computed only when the gate-time count
		/// matches the averaged length. It returns null for no datastacks or for a non-local
		/// station with no valid GPS.
		/// </summary>
		private StationStackData BuildStationStack(
			List<Datastack> stacks,
			RxTxSpecs specs,
			int lineNo,
			string stationId,
			DateTime timestamp,
			StnMeta meta,
			int SaveStackType,
			long? rxTxSpecsId = null)
		{
			if (stacks == null || stacks.Count == 0) return null;

			// Calculate averages with outlier filtering across datastacks, matching processing flow.
		var relevantElevation = 0.0;

		// Use Non_Tapered voltages when SaveStackType is 2, otherwise the tapered voltages.
		var validLMStacks = SaveStackType == 2
			? stacks.Where(s => !s.HighMoment && s.Non_TaperedData != null && s.Non_TaperedData.Length > 0).ToList()
			: stacks.Where(s => !s.HighMoment && s.TaperedData != null && s.TaperedData.Length > 0).ToList();
		// Moment is taken from the HighMoment flag; datastacks whose chosen array is null or empty
		// are left out of both lists.
		var validHMStacks = SaveStackType == 2
			? stacks.Where(s => s.HighMoment && s.Non_TaperedData != null && s.Non_TaperedData.Length > 0).ToList()
			: stacks.Where(s => s.HighMoment && s.TaperedData != null && s.TaperedData.Length > 0).ToList();

			double[] lmAverage = Array.Empty<double>();
			double[] hmAverage = Array.Empty<double>();
			double[] lmInUse = Array.Empty<double>();
			double[] hmInUse = Array.Empty<double>();
			int[] lmFlags = Array.Empty<int>();
			int[] hmFlags = Array.Empty<int>();

			// Calculate LM average with outlier filtering (MAD-based)
			if (validLMStacks.Count > 0)
			{
				var stackDataListLM = new List<double[]>();

				foreach (var stack in validLMStacks)
				{
					var voltages = Array.Empty<float>();
					if (SaveStackType == 2)
						voltages = stack.Non_TaperedData;
					else
						voltages = stack.TaperedData;

					// current = NTurns * loop_area * Tx_current; V_RXL = Volt_RXL / current (no current scaling on voltage)
					double current = 1.0;
					// A current of 1.0 leaves values unnormalized when specs are missing or the
					// transmitter current is at or below 0.2 A, matching the raw-stack rule.
					if (specs != null && stack.TxCurrent > 0.2 && specs.NTurnsTxLoop > 0 && specs.TxLoopArea > 0.0)
					{
						current = specs.NTurnsTxLoop * specs.TxLoopArea * stack.TxCurrent;
					}

					// A NaN data factor is treated as 1.
					double dataFactorLM = specs?.LM_DataFactor ?? 1.0;
					if (double.IsNaN(dataFactorLM)) dataFactorLM = 1.0;
				var normalizedArray = new double[voltages.Length];
				for (int i = 0; i < voltages.Length; i++)
				{
					var rawNormalized = voltages[i] / current;
					normalizedArray[i] = rawNormalized * dataFactorLM; // apply LM_DataFactor per stack
				}
					stackDataListLM.Add(normalizedArray);

				}

				if (stackDataListLM.Count > 0)
				{
					// The outlier threshold of 3.5 applies per gate across this moment's
					// datastacks.
					var (mean, keepMask) = MeanPerGateFiltered(stackDataListLM, threshold: 3.5);
					lmAverage = mean;
					// The keep mask is passed on so the std uses exactly the values that formed
					// the mean.
					lmInUse = ComputeRelativeStdArray(stackDataListLM, lmAverage, keepMask);
				}

				// When the datastacks have unequal lengths the average is empty, so no flags are
				// computed and the arrays stay empty.
				if (specs?.LM_GateCentreTime != null && specs.LM_GateCentreTime.Length == lmAverage.Length)
				{
					try
					{
						// LM flags use the time window 1e-5 to 1e-4; HM flags below use 7e-5 to
						// 10.0.
						lmFlags = Processing.SmoothnessFilter_stationstack(lmAverage, specs.LM_GateCentreTime, wc_nf: 2.0, transient_direction: 2, filt_out_positive_points: 0, lower_time_limit: 1e-5, upper_time_limit: 1e-4, filter0: true, verbose: false)
							.Select(b => b ? 1 : 0).ToArray();
					}
					catch { }
				}
			}

			// Calculate HM average with outlier filtering
			if (validHMStacks.Count > 0)
			{
				var stackDataListHM = new List<double[]>();

				foreach (var stack in validHMStacks)
				{
					var voltages = Array.Empty<float>();
					if (SaveStackType == 2)
						voltages = stack.Non_TaperedData;
					else
						voltages = stack.TaperedData;

					// Same normalization rule as the LM loop above.
					double current = 1.0;
					if (specs != null && stack.TxCurrent > 0.2 && specs.NTurnsTxLoop > 0 && specs.TxLoopArea > 0.0)
					{
						current = specs.NTurnsTxLoop * specs.TxLoopArea * stack.TxCurrent;
					}

					double dataFactorHM = specs?.HM_DataFactor ?? 1.0;
					if (double.IsNaN(dataFactorHM)) dataFactorHM = 1.0;
					var normalizedArray = new double[voltages.Length];
					for (int i = 0; i < voltages.Length; i++)
					{
						var rawNormalized = voltages[i] / current;
						normalizedArray[i] = rawNormalized * dataFactorHM;
					}
					stackDataListHM.Add(normalizedArray);

				}

				if (stackDataListHM.Count > 0)
				{
					var (mean, keepMask) = MeanPerGateFiltered(stackDataListHM, threshold: 3.5);
					hmAverage = mean;
					hmInUse = ComputeRelativeStdArray(stackDataListHM, hmAverage, keepMask);
				}

				if (specs?.HM_GateCentreTime != null && specs.HM_GateCentreTime.Length == hmAverage.Length)
				{
					try
					{
						hmFlags = Processing.SmoothnessFilter_stationstack(hmAverage, specs.HM_GateCentreTime, wc_nf: 2.0, transient_direction: 2, filt_out_positive_points: 0, lower_time_limit: 7e-5, upper_time_limit: 10.0, filter0: true, verbose: false)
							.Select(b => b ? 1 : 0).ToArray();
					}
					catch { }
				}
			}

			// Use median GPS location (fallback to metadata location) and UTM conversion
			var latitude = meta.Latitude;
			var longitude = meta.Longitude;
			double utmX = 0.0;
			double utmY = 0.0;
			if (meta.UseLocal)
			{
				latitude = 0.0;
				longitude = 0.0;
				utmX = meta.LocalX;
				utmY = meta.LocalY;
				relevantElevation = meta.LocalZ;
			}
			else
			{
				try
				{
					// Sorting by time and taking the element at Count/2 picks the upper middle
					// sample: with 5 fixes it is index 2. Latitude and longitude come from that
					// same fix.
					var firstValidGpsStart = stacks.Where(s => s != null && s.GPSStart != null && IsValidGPS(s.GPSStart.Latitude, s.GPSStart.Longitude) && s.GPSStart.Time != DateTime.MinValue)
						.Select(s => (Time: s.GPSStart.Time, Lat: s.GPSStart.Latitude, Lon: s.GPSStart.Longitude))
						.OrderBy(t => t.Time)
						.ToList();

					if (firstValidGpsStart.Count > 0)
					{
						var middleValidGpsStart = firstValidGpsStart.ElementAt(firstValidGpsStart.Count / 2);
						latitude = middleValidGpsStart.Lat;
						longitude = middleValidGpsStart.Lon;
					}
					else if (IsValidGPS(meta.Latitude, meta.Longitude))
					{
						latitude = meta.Latitude;
						longitude = meta.Longitude;
					}
					else
					{
						// Leaves the method with no station when neither the datastacks nor the
						// sidecar provide valid coordinates.
						return null;
					}


					// Elevation is the mean of the nonzero altitudes (10 and 12 give 11), and
					// stays 0 when none exist.
					var validAltitudes = stacks.Where(s => s != null && s.GPSStart != null && s.GPSStart.Altitude != 0).Select(s => s.GPSStart.Altitude).ToList();
					if (validAltitudes.Count > 0)
						relevantElevation = validAltitudes.Average();
				}
				catch { }

				if (IsValidGPS(latitude, longitude))
				{
					try
					{
						// A fresh converter is created per station; if conversion fails, easting
						// and northing stay 0.
						var converter = new LatLngUTMConverter("WGS 84");
						var utm = converter.convertLatLngToUtm(latitude, longitude);
						utmX = utm.Easting;
						utmY = utm.Northing;
					}
					catch { }
				}
			}

			// The relative-std arrays go into the *_STD fields, and the 0/1 smoothness flags into
			// the InUseFlags fields.
			var stationStack = new StationStackData
			{
				LineNumber = lineNo,
				StationId = stationId,
				UtmX = utmX,
				UtmY = utmY,
				UtmZ = relevantElevation,
				Latitude = latitude,
				Longitude = longitude,
				Elevation = relevantElevation,
				Timestamp = timestamp,
				LM_VoltageValues = lmAverage,
				HM_VoltageValues = hmAverage,
				LM_VoltageValues_STD = lmInUse,
				HM_VoltageValues_STD = hmInUse,
				LM_InUseFlags = lmFlags,
				HM_InUseFlags = hmFlags,
				WaterDepth = null,
				ProfileDistance = 0,
				TotalSurveyDistance = 0,
				RxTxDistance = specs?.RxCoilXYZPos?[0] ?? 0,
				RxCoilHeight = specs?.RxCoilXYZPos?[2] ?? 0,
				TxCoilHeight = specs?.TxLoopXYZPos?[2] ?? 0,
				RxTxSpecsId = rxTxSpecsId
			};

			return stationStack;
		}

		/// <summary>
		/// Simple mean per gate with a basic outlier filter (median/MAD). No linear fit, no robust iterations.
		/// </summary>
		private static (double[] Mean, bool[][] KeepMask) MeanPerGateFiltered(List<double[]> arrays, double threshold)
		{
			// For each gate, finite values are compared to their median using the median absolute
			// deviation. A value is kept while |0.6745 × (v − median) / MAD| < threshold, and the
			// mean is taken over the kept values. Values 1, 2, 3, 4, 100 give median 3 and MAD 1.
			// The score for 100 is about 65.4, so it is dropped, and the mean becomes 2.5.
			if (arrays == null || arrays.Count == 0) return (Array.Empty<double>(), Array.Empty<bool[]>());

			int nG = arrays[0].Length;
			// Ragged input returns empty results, which callers store as an empty average.
			if (arrays.Any(a => a.Length != nG)) return (Array.Empty<double>(), Array.Empty<bool[]>());

			double[] mean = new double[nG];
			var keepMask = new bool[arrays.Count][];
			for (int s = 0; s < arrays.Count; s++)
				keepMask[s] = new bool[nG];

			for (int g = 0; g < nG; g++)
			{
				List<(double value, int idx)> vals = new List<(double, int)>();
				for (int i = 0; i < arrays.Count; i++)
				{
					double v = arrays[i][g];
					if (double.IsFinite(v))
						vals.Add((v, i));
				}

				// A gate with no finite values gets mean 0 and stays unmarked in every mask row.
				if (vals.Count == 0)
				{
					mean[g] = 0;
					continue;
				}

				var valsOnly = vals.Select(v => v.value).ToList();
				double med = ComputeMedian(valsOnly);
				double mad = ComputeMedian(valsOnly.Select(v => Math.Abs(v - med)).ToList());

				List<(double value, int idx)> kept = new List<(double value, int idx)>();

				// With zero spread, e.g. 5, 5, 5, 9 (median 5, MAD 0), everything is kept, giving
				// mean 6, because the score would divide by zero.
				if (mad < 1e-12)
				{
					// No spread, keep everything
					foreach (var item in vals)
					{
						var idx = item.idx;
						keepMask[idx][g] = true;
						kept.Add((item.value, idx));
					}
				}
				else
				{
					foreach (var item in vals)
					{
						var v = item.value;
						var idx = item.idx;
						// zscore = 0.6745 * (value - median) / mad; keep when |zscore| < threshold
						double z = Math.Abs(0.6745 * (v - med) / mad);
						if (z < threshold)
						{
							keepMask[idx][g] = true;
							kept.Add((v, idx));
						}
					}

					// If everything was filtered away, fall back to using all values for this gate
					if (kept.Count == 0)
					{
						foreach (var item in vals)
						{
							var v = item.value;
							var idx = item.idx;
							keepMask[idx][g] = true;
							kept.Add((v, idx));
						}
					}
				}

				mean[g] = kept.Average(e => e.value);
			}

			return (mean, keepMask);
		}

		private static double ComputeMedian(List<double> values)
		{
			// Returns 0 for empty input. Even counts average the two middle values: 4, 1, 3, 2
			// gives 2.5.
			if (values == null || values.Count == 0) return 0;
			var sorted = values.OrderBy(v => v).ToList();
			var mid = sorted.Count / 2;
			if (sorted.Count % 2 == 0)
				return (sorted[mid - 1] + sorted[mid]) * 0.5;
			return sorted[mid];
		}

		/// <summary>
		/// Relative std per gate: sqrt(r^2 + 0.03^2), where r is the standard error of the kept values relative to the mean.
		/// </summary>
		private static double[] ComputeRelativeStdArray(List<double[]> perStackValues, double[] mean, bool[][] keepMask)
		{
			// For each gate, kept finite nonzero values give a population std divided by √n; this
			// is taken relative to |mean| and combined in quadrature with 0.03. Kept values 9, 10,
			// 11 with mean 10 give √(2/3)/√3 ≈ 0.0471, and √(0.0471² + 0.03²) ≈ 0.0559. The result
			// is never below 0.03.
			const double inUseFlagTolerance = 0.03;
			if (perStackValues == null || perStackValues.Count == 0 || mean == null || mean.Length == 0 || keepMask == null || keepMask.Length == 0)
				return Array.Empty<double>();

			int nG = mean.Length;
			if (perStackValues.Any(a => a.Length != nG))
				return Array.Empty<double>();
			// Mask rows must match the stacks one to one; otherwise the std array is empty.
			if (keepMask.Length != perStackValues.Count)
			{
				// Mask does not line up with the stacks; fall back gracefully.
				return Array.Empty<double>();
			}

			var inUse = new double[nG];
			int nStacks = perStackValues.Count;
			for (int g = 0; g < nG; g++)
			{
				var goodVals = new List<double>(nStacks);
				for (int s = 0; s < nStacks; s++)
				{
					if (g < keepMask[s].Length && keepMask[s][g])
					{
						double val = perStackValues[s][g];
						// Zeros are excluded here even though MeanPerGateFiltered may have
						// averaged them into the mean.
						if (double.IsFinite(val) && val != 0.0)
							goodVals.Add(val);
					}
				}
				// Gates with no usable values, a single value, or a near-zero mean fall back to
				// the 0.03 floor.
				if (goodVals.Count == 0)
				{
					inUse[g] = inUseFlagTolerance; // noise floor guard when we can't estimate dispersion
					continue;
				}
				double m = mean[g];
				// Standard error of the retained gate values; used as the measured dispersion.
				if (goodVals.Count > 1)
				{
					double sumSq = 0.0;
					foreach (var v in goodVals)
						sumSq += (v - m) * (v - m);
					double stdErr = Math.Sqrt(sumSq / goodVals.Count) / Math.Sqrt(goodVals.Count);
					if (Math.Abs(m) > 1e-20)
					{
						double stdRatio = stdErr / Math.Abs(m);
						inUse[g] = Math.Sqrt(stdRatio * stdRatio + inUseFlagTolerance * inUseFlagTolerance);
					}
					else
					{
						inUse[g] = inUseFlagTolerance;
					}
				}
				else
				{
					inUse[g] = inUseFlagTolerance;
				}
			}
			return inUse;
		}

		/// <summary>
		/// Elevates std at the first sign change and its neighbouring gates.
		/// </summary>
		private static void InflateStdNearSignReversal(StationStackData station)
		{
			// Replaces both moments' std arrays on the station; when the lengths already match,
			// the same array is modified in place.
			if (station == null)
				return;

			station.LM_VoltageValues_STD = ApplySignReversalStdInflation(station.LM_VoltageValues, station.LM_VoltageValues_STD);
			station.HM_VoltageValues_STD = ApplySignReversalStdInflation(station.HM_VoltageValues, station.HM_VoltageValues_STD);
		}

		private static double[] ApplySignReversalStdInflation(double[] voltages, double[] std)
		{
			// Empty voltages return std untouched, even if it is null. A missing std becomes all
			// 0.03; a std of the wrong length is copied into a new array and padded with 0.03.
			if (voltages == null || voltages.Length == 0)
				return std;

			if (std == null)
				std = Enumerable.Repeat(0.03, voltages.Length).ToArray();
			else if (std.Length != voltages.Length)
			{
				// Keep deterministic behavior even if std was generated from a different mask shape.
				var resized = new double[voltages.Length];
				var copyCount = Math.Min(std.Length, voltages.Length);
				if (copyCount > 0)
					Array.Copy(std, resized, copyCount);
				for (int i = copyCount; i < voltages.Length; i++)
					resized[i] = 0.03;
				std = resized;
			}

			var signReversalIndex = FindFirstSignChangeIndex(voltages);
			if (!signReversalIndex.HasValue)
				return std;

			// Floors taper out from the first sign change: a change at gate 5 raises gate 5 to at
			// least 0.2, gates 4 and 6 to 0.15, 3 and 7 to 0.1, 2 and 8 to 0.07, 1 and 9 to 0.05.
			// Larger values are kept, and out-of-range indices are ignored.
			var center = signReversalIndex.Value;
			// Highest std floor at the sign change, tapering out to ±4 gates.
			InflateStdAtIndex(std, center, 0.2);
			InflateStdAtIndex(std, center - 1, 0.15);
			InflateStdAtIndex(std, center + 1, 0.15);
			InflateStdAtIndex(std, center - 2, 0.1);
			InflateStdAtIndex(std, center + 2, 0.1);
			InflateStdAtIndex(std, center - 3, 0.07);
			InflateStdAtIndex(std, center + 3, 0.07);
			InflateStdAtIndex(std, center - 4, 0.05);
			InflateStdAtIndex(std, center + 4, 0.05);

			return std;
		}

		/// <summary>
		/// Skips NaN and near-zero values without resetting, then returns the index of the first
		/// value whose sign differs from the first nonzero one: 3, 0, 2, −1 gives 3. Returns null
		/// when the sign never changes.
		/// </summary>
		private static int? FindFirstSignChangeIndex(double[] values, double tolerance = 1e-18)
		{
			int previousSign = 0;
			for (int i = 0; i < values.Length; i++)
			{
				var currentSign = SignWithTolerance(values[i], tolerance);
				if (currentSign == 0)
					continue;

				if (previousSign == 0)
				{
					previousSign = currentSign;
					continue;
				}

				if (currentSign != previousSign)
					return i;
			}

			return null;
		}

		private static int SignWithTolerance(double value, double tolerance)
		{
			// NaN counts as no sign, so it neither starts nor breaks a run.
			if (double.IsNaN(value))
				return 0;
			if (Math.Abs(value) <= tolerance)
				return 0;
			return value > 0 ? 1 : -1;
		}

		/// <summary>
		/// Negative or non-finite std is first reset to 0 and then raised to the floor, so NaN at
		/// floor 0.1 ends as 0.1.
		/// </summary>
		private static void InflateStdAtIndex(double[] std, int index, double floor)
		{
			if (std == null || index < 0 || index >= std.Length)
				return;

			if (!double.IsFinite(std[index]) || std[index] < 0.0)
				std[index] = 0.0;

			if (std[index] < floor)
				std[index] = floor;
		}

		/// <summary>
		/// Copies the header's Rx/Tx, timing, gate and instrument data into specs, converting
		/// microseconds to seconds. Non-positive gate times are dropped before the per-moment time
		/// shift is added: a centre of 25 µs with a shift of −2 µs becomes 23e-6 s. RxTxSpecs,
		/// Timing, InstrumentInfo and Meta are dereferenced directly, so the header must carry
		/// them.
		/// </summary>
		private RxTxSpecs ConvertHeaderToServiceRxTxSpecs(Header header)
		{
			var ps = header.RxTxSpecs;
			var specs = new RxTxSpecs
			{
				RxCoilXYZPos = new[] { ps.RxCoil_XYZPos.X, ps.RxCoil_XYZPos.Y, ps.RxCoil_XYZPos.Z },
				RxCoilAreaChA = (float)ps.RxCoil_AreaChA,
				RxCoilAreaChB = (float)ps.RxCoil_AreaChB,
				LowPassFilterRxCoil = Array.Empty<double>(),
				LowPassFilterRxInst = Array.Empty<double>(),
				TxLoopXYZPos = new[] { ps.TxLoop_XYZPos.X, ps.TxLoop_XYZPos.Y, ps.TxLoop_XYZPos.Z },
				TxLoopXYlength = new[] { ps.TxLoop_XYLength.X, ps.TxLoop_XYLength.Y },
				NTurnsTxLoop = ps.TxLoop_NTurns,
				TxLoopArea = ps.TxLoop_XYLength.X * ps.TxLoop_XYLength.Y,
				LM_Tx_TargetCurrent = (float)ps.LM_Tx_TargetCurrent,
				HM_Tx_TargetCurrent = (float)ps.HM_Tx_TargetCurrent,
				LMWaveformTime = ps.LM_Waveform_Time?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
				LMWaveformAmplitude = ps.LM_Waveform_Amplitude ?? Array.Empty<double>(),
				HMWaveformTime = ps.HM_Waveform_Time?.Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
				HMWaveformAmplitude = ps.HM_Waveform_Amplitude ?? Array.Empty<double>(),
				LMWaveformPeriod = header.Timing.LM_PeriodTime * 1e-6,
				HMWaveformPeriod = header.Timing.HM_PeriodTime * 1e-6,
				LPFilter_1order = ps.LPFilter_1order ?? Array.Empty<double>(),
				LM_GateOpenTime = header.ProcessedGateTimes?.LM_ChA_OpenTime?.Where(x => x > 0).Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
				LM_GateCloseTime = header.ProcessedGateTimes?.LM_ChA_CloseTime?.Where(x => x > 0).Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
				LM_GateCentreTime = header.ProcessedGateTimes?.LM_ChA_CenterTime?.Where(x => x > 0).Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
				HM_GateOpenTime = header.ProcessedGateTimes?.HM_ChA_OpenTime?.Where(x => x > 0).Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
				HM_GateCloseTime = header.ProcessedGateTimes?.HM_ChA_CloseTime?.Where(x => x > 0).Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
				HM_GateCentreTime = header.ProcessedGateTimes?.HM_ChA_CenterTime?.Where(x => x > 0).Select(x => x * 1e-6).ToArray() ?? Array.Empty<double>(),
				GateShape = header.Tapering?.ChA_WinFunc ?? 0,
				GateShapePar1 = header.Tapering?.ChA_WinFuncPar1 ?? 0.0,
				LM_DataFactor = header.InstrumentInfo.LM_DataFactor,
				HM_DataFactor = header.InstrumentInfo.HM_DataFactor,
				LM_GateTimeShift = header.InstrumentInfo.LM_GateTimeShift * 1e-6,
				HM_GateTimeShift = header.InstrumentInfo.HM_GateTimeShift * 1e-6,
				InstrumentType = header.InstrumentInfo.InstrumentType
			};

			// Shifts apply only to non-empty gate arrays and use the moment's own shift; waveform
			// times are not shifted.
			if (specs.LM_GateOpenTime?.Length > 0)
			{
				var shift = specs.LM_GateTimeShift;
				specs.LM_GateOpenTime = specs.LM_GateOpenTime.Select(t => t + shift).ToArray();
			}
			if (specs.LM_GateCloseTime?.Length > 0)
			{
				var shift = specs.LM_GateTimeShift;
				specs.LM_GateCloseTime = specs.LM_GateCloseTime.Select(t => t + shift).ToArray();
			}
			if (specs.LM_GateCentreTime?.Length > 0)
			{
				var shift = specs.LM_GateTimeShift;
				specs.LM_GateCentreTime = specs.LM_GateCentreTime.Select(t => t + shift).ToArray();
			}
			if (specs.HM_GateOpenTime?.Length > 0)
			{
				var shift = specs.HM_GateTimeShift;
				specs.HM_GateOpenTime = specs.HM_GateOpenTime.Select(t => t + shift).ToArray();
			}
			if (specs.HM_GateCloseTime?.Length > 0)
			{
				var shift = specs.HM_GateTimeShift;
				specs.HM_GateCloseTime = specs.HM_GateCloseTime.Select(t => t + shift).ToArray();
			}
			if (specs.HM_GateCentreTime?.Length > 0)
			{
				var shift = specs.HM_GateTimeShift;
				specs.HM_GateCentreTime = specs.HM_GateCentreTime.Select(t => t + shift).ToArray();
			}

			// Trim waveform arrays starting before gate times (only for older STB files before 2.0)
			if (header.Meta.Version_Major < 2)
			{
				try
				{
					// Only for major versions below 2. The on-times, given in µs, become negative
					// thresholds in seconds, and trimming errors are swallowed.
					TrimWaveformForLegacy(specs, header.Timing.LM_OnTime, header.Timing.HM_OnTime);
				}
				catch { /* non-fatal; if gate times missing we skip */ }
			}

			return specs;
		}

		#region Waveform Trimming (STEMP/STEM)

		/// <summary>
		/// Trims waveform arrays starting before gate times (only for older STB files before 2.0).
		/// Removes waveform points before the first gate time to prevent over-saturation checks in early time region.
		/// </summary>
		private static void TrimWaveformForLegacy(RxTxSpecs rxTx, int lmOnTimeUs, int hmOnTimeUs)
		{
			// Trim LM waveform if LM gate times exist (only for STB files before version 2.0)
			if (rxTx.LMWaveformTime != null && rxTx.LMWaveformAmplitude != null && 
				rxTx.LMWaveformTime.Length == rxTx.LMWaveformAmplitude.Length)
			{
				// The threshold is the negative on-time in seconds, so 500 µs gives −5e-4 s and
				// earlier waveform points are removed. The trim runs only when time and amplitude
				// arrays have equal length, and each moment is handled independently.
				double lmThresholdTime = -(lmOnTimeUs * 1e-6);
				var (newTime, newAmplitude) = TrimWaveformArraysCopy(rxTx.LMWaveformTime, rxTx.LMWaveformAmplitude, lmThresholdTime);
				rxTx.LMWaveformTime = newTime;
				rxTx.LMWaveformAmplitude = newAmplitude;
			}

			// Trim HM waveform if HM gate times exist (only for STB files before version 2.0)
			if (rxTx.HMWaveformTime != null && rxTx.HMWaveformAmplitude != null && 
				rxTx.HMWaveformTime.Length == rxTx.HMWaveformAmplitude.Length)
			{
				double hmThresholdTime = -(hmOnTimeUs * 1e-6);
				var (newTime, newAmplitude) = TrimWaveformArraysCopy(rxTx.HMWaveformTime, rxTx.HMWaveformAmplitude, hmThresholdTime);
				rxTx.HMWaveformTime = newTime;
				rxTx.HMWaveformAmplitude = newAmplitude;
			}
		}

		/// <summary>
		/// Trims waveform arrays starting before a threshold time.
		/// Returns new arrays with points before the threshold time removed, preserving the original arrays.
		/// </summary>
		private static (double[] TimeArray, double[] AmplitudeArray) TrimWaveformArraysCopy(
			double[] timeArray, 
			double[] amplitudeArray, 
			double thresholdTime)
		{
			// Mismatched arrays are returned as given, with nulls replaced by empty arrays.
			if (timeArray == null || amplitudeArray == null || timeArray.Length != amplitudeArray.Length)
			{
				return (timeArray ?? Array.Empty<double>(), amplitudeArray ?? Array.Empty<double>());
			}

			// Find the first index where timeArray is greater than or equal to thresholdTime
			int firstValidIndex = Array.FindIndex(timeArray, time => time >= thresholdTime);

			// If no valid points found or all points are valid, return original arrays
			if (firstValidIndex <= 0)
			{
				// An index of 0 means nothing precedes the threshold. An index of −1 means no
				// point reaches it, and in that case the arrays are also returned whole.
				return (timeArray, amplitudeArray);
			}

			// Create new arrays containing only valid points
			int newLength = timeArray.Length - firstValidIndex;
			var newTimeArray = new double[newLength];
			var newAmplitudeArray = new double[newLength];

			Array.Copy(timeArray, firstValidIndex, newTimeArray, 0, newLength);
			Array.Copy(amplitudeArray, firstValidIndex, newAmplitudeArray, 0, newLength);

			return (newTimeArray, newAmplitudeArray);
		}

		#endregion

		private static string ComputeHeaderSignature(Header header)
		{
			var settings = new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore };
			// Null-valued properties are left out, so any other difference in the serialized
			// header, including the normalized instrument type, yields a different key.
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(header, Newtonsoft.Json.Formatting.None, settings);
			using var sha = SHA256.Create();
			var bytes = Encoding.UTF8.GetBytes(json);
			// Lowercase hex of the 32-byte hash, 64 characters, used as a dictionary key and
			// passed to EnsureRxTxSpecsAsync.
			return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
		}

		private static string BuildProjectLineKey(string projectName, int lineNumber)
		{
			// Must build the same key format as the one used for projectAwareLineRemap, or the
			// hint lookup never matches.
			return StemImportProjectGroupingHelper.BuildProjectLineKey(projectName, lineNumber);
		}

		internal static bool AreClose((double,double,double) a, (double,double,double) b, double tol = 0.001)
		{
			// Per-axis absolute tolerance, inclusive: (0, 0, 1.0005) and (0, 0, 1) are close at
			// the default 0.001.
			return Math.Abs(a.Item1 - b.Item1) <= tol &&
				   Math.Abs(a.Item2 - b.Item2) <= tol &&
				   Math.Abs(a.Item3 - b.Item3) <= tol;
		}

		private static string NormalizeInstrumentType(string instrumentType)
		{
			// Null becomes empty and input is trimmed. Aliases match case-insensitively, and any
			// other value is returned trimmed with its original casing.
			var raw = instrumentType?.Trim() ?? string.Empty;
			// Accept STEMP and xTEM as STEM
			if (raw.Equals("STEM", StringComparison.OrdinalIgnoreCase) ||
				raw.Equals("STEMP", StringComparison.OrdinalIgnoreCase) ||
				raw.Equals("xTEM", StringComparison.OrdinalIgnoreCase))
				return "STEM";
			return raw;
		}

		/// <summary>
		/// Checks if GPS coordinates are valid for field work
		/// Filters out obviously invalid GPS signals (placeholder values, zeros, etc.)
		/// </summary>
		private static bool IsValidGPS(double latitude, double longitude)
		{
			// Check for invalid/unknown values
			if (double.IsNaN(latitude) || double.IsNaN(longitude) ||
				double.IsInfinity(latitude) || double.IsInfinity(longitude))
			{
				return false;
			}

			// Check for placeholder/error values
			bool isZeroLatLon = (Math.Abs(latitude) < 1e-9 && Math.Abs(longitude) < 1e-9);
			// Rejects ±999 and ±9999 on either axis, and (0, 0) only when both are zero: (0, 10)
			// passes. The range checks below then reject anything outside ±90 and ±180.
			bool isPlaceholderLat = (Math.Abs(latitude - 999.0) < 1e-6 || Math.Abs(latitude + 999.0) < 1e-6 ||
									Math.Abs(latitude - 9999.0) < 1e-6 || Math.Abs(latitude + 9999.0) < 1e-6);
			bool isPlaceholderLon = (Math.Abs(longitude - 999.0) < 1e-6 || Math.Abs(longitude + 999.0) < 1e-6 ||
									Math.Abs(longitude - 9999.0) < 1e-6 || Math.Abs(longitude + 9999.0) < 1e-6);

			if (isZeroLatLon || isPlaceholderLat || isPlaceholderLon)
			{
				return false;
			}

			// Boundary check for Earth coordinates
			if (latitude < -90.0 || latitude > 90.0)
			{
				return false;
			}

			if (longitude < -180.0 || longitude > 180.0)
			{
				return false;
			}

			return true;
		}
	}
}
