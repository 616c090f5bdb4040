/*
 * Turns a route drawn on the map into a new survey line built from existing raw records.
 * CreateNewLine projects the route and each raw record with one converter, keeps records near the
 * route polyline, and removes records that share a rounded position and channel. It clones the
 * kept records under the next line number, recomputes their distances along the route and groups
 * them into stacked stations. It then adds everything to the project service, saves, and reloads
 * the line from the database before refreshing the dropdown and map. Profile distances must be set
 * before stations are built, because station coordinates are averaged from them and station
 * building rewrites the clones' StationId.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TEMImage_Beta.Processing;
using TEMImager.Services;

namespace TEMImager
{
    public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        private async void CreateNewLine()
        {
            //finally a new record in the survry lines table has to be added
            #region Persist stations + raw

            if (_temProjectService == null || !_temProjectService.IsDataLoaded)
            {
                System.Windows.MessageBox.Show("Project data not loaded.", "Create Line",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // A polyline needs at least two vertices; with fewer, there is no segment to measure
            // distances or along-route positions against.
            if (routeHelper.RoutePoints.Count < 2)
            {
                System.Windows.MessageBox.Show("Add at least two points for the route.", "Create Line",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // A negative search radius is clamped to 0, so only records whose measured distance is
            // at most 0 would pass the cut-off.
            var cutOffRadiusInM = Math.Max(0, routeHelper.CurrentSearchRadius);
            var routePoints = routeHelper.RoutePoints.ToList();
            var zoneName = "WGS 84";
            // The same converter projects the route here and each raw record later, so route
            // vertices and record positions share one coordinate frame for the distance checks.
            var conv = new LatLngUTMConverter(zoneName);
            var routeUtm = new List<(double X, double Y)>();
            foreach (var point in routePoints)
            {
                var utm = conv.convertLatLngToUtm(point.Lat, point.Lng);
                routeUtm.Add((utm.Easting, utm.Northing));
            }

            // This pre-filter only answers whether any record has a usable position; the loop
            // below projects each candidate again to get its coordinates.
            var candidateRawStack = _temProjectService.RawStackData
                .Where(raw => TryGetRawCloneProjectedPosition(raw, conv, out _))
                .ToList();

            if (candidateRawStack.Count == 0)
            {
                System.Windows.MessageBox.Show("No raw data with GPS or UTM coordinates available.", "Create Line",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var selectedRawStack = new List<(RawStackData Raw, double Along, (double X, double Y) Position)>();
            foreach (var raw in candidateRawStack)
            {
                if (!TryGetRawCloneProjectedPosition(raw, conv, out var utmPos))
                {
                    continue;
                }

                // The returned distance is tested against the radius, and `along` is kept as the
                // record's position along the route for ordering.
                var distance = DistanceToPolylineMeters(utmPos.X, utmPos.Y, routeUtm, out var along);
                if (distance > cutOffRadiusInM)
                {
                    continue;
                }

                selectedRawStack.Add((raw, along, utmPos));
            }

            if (selectedRawStack.Count == 0)
            {
                System.Windows.MessageBox.Show("No raw data points found along the route.", "Nothing added",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Records are treated as duplicates when their projected X and Y match after rounding
            // to 0.1 and their trimmed channel is equal, with null read as empty. For example, X
            // 500123.44 and 500123.41 both round to 500123.4. The grouping key compares channel
            // text case-sensitively. From each group, the record with the smallest along value is
            // kept, with the earliest timestamp breaking ties. The survivors are then sorted by
            // along value, time and channel, ignoring case.
            var selectedRawOrdered = selectedRawStack
                .GroupBy(item => new
                {
                    XRounded = Math.Round(item.Position.X, 1),
                    YRounded = Math.Round(item.Position.Y, 1),
                    Channel = item.Raw.Channel?.Trim() ?? string.Empty
                })
                .Select(group => group
                    .OrderBy(item => item.Along)
                    .ThenBy(item => item.Raw.Timestamp)
                    .First())
                .OrderBy(item => item.Along)
                .ThenBy(item => item.Raw.Timestamp)
                .ThenBy(item => item.Raw.Channel, StringComparer.OrdinalIgnoreCase)
                .Select(item => item.Raw)
                .ToList();

            var newLineNumber = _temProjectService.SurveyLines.Any()
                ? _temProjectService.SurveyLines.Max(d => d.LineNumber) + 1
                : 1;

            // Start and end times here are provisional; they and the start and end coordinates are
            // set again once the clones have profile distances.
            var newLine = new SurveyLine
            {
                LineNumber = newLineNumber,
                StartTime = selectedRawOrdered.First().Timestamp,
                EndTime = selectedRawOrdered.Last().Timestamp,
                StartUtmX = 0,
                StartUtmY = 0,
                EndUtmX = 0,
                EndUtmY = 0
            };

            var rawStackClones = new List<RawStackData>();
            var nextRawClonedId = -1L;
            foreach (var sourceRaw in selectedRawOrdered)
            {
                var rawClonedId = nextRawClonedId--;
                var rawStackClone = new RawStackData
                {
                    RawDataId = rawClonedId,
                    LineNumber = newLineNumber,
                    StationId = $"{newLineNumber}_{ManualStationIdMarker}_RAW_{Math.Abs(rawClonedId).ToString("D6", CultureInfo.InvariantCulture)}",
                    UtmX = sourceRaw.UtmX,
                    UtmY = sourceRaw.UtmY,
                    UtmZ = sourceRaw.UtmZ,
                    Latitude = sourceRaw.Latitude,
                    Longitude = sourceRaw.Longitude,
                    Elevation = sourceRaw.Elevation,
                    Timestamp = sourceRaw.Timestamp,
                    Channel = sourceRaw.Channel,
                    Voltage_out = sourceRaw.Voltage_out,
                    Current = sourceRaw.Current,
                    Voltage_in = sourceRaw.Voltage_in,
                    TxTemp = sourceRaw.TxTemp,
                    speed = sourceRaw.speed,
                    GateIndex = sourceRaw.GateIndex?.ToArray() ?? Array.Empty<int>(),
                    VoltageValues = sourceRaw.VoltageValues?.ToArray() ?? Array.Empty<double>(),
                    VoltageValuesSTD = sourceRaw.VoltageValuesSTD?.ToArray() ?? Array.Empty<double>(),
                    InUseFlag = sourceRaw.InUseFlag?.ToArray() ?? Array.Empty<int>(),
                    WaterDepth = sourceRaw.WaterDepth,
                    RxTxDistance = sourceRaw.RxTxDistance,
                    RxTxDistanceBField = sourceRaw.RxTxDistanceBField,
                    RxTxDistanceGPSBased = sourceRaw.RxTxDistanceGPSBased,
                    RxCoilHeight = sourceRaw.RxCoilHeight,
                    TxCoilHeight = sourceRaw.TxCoilHeight,
                    RxTxSpecsId = sourceRaw.RxTxSpecsId,
                    AuxGpsLatitude = sourceRaw.AuxGpsLatitude,
                    AuxGpsLongitude = sourceRaw.AuxGpsLongitude,
                    AuxGpsElevation = sourceRaw.AuxGpsElevation,
                    ProfileDistance = 0d,
                    TotalSurveyDistance = 0d
                };

                rawStackClones.Add(rawStackClone);
            }

            if (rawStackClones.Count == 0)
            {
                System.Windows.MessageBox.Show("No raw data could be cloned for the selected route.", "Create Line",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Only ProfileDistance and TotalSurveyDistance on each clone are changed; the order of
            // rawStackClones stays the same.
            RecalculateManualLineRawProfileDistances(rawStackClones, routeUtm, conv);

            // Ordering by the freshly computed profile distance picks the records at the two ends
            // of the route, which give the line's start and end time and position.
            var selectedRawCloneOrdered = rawStackClones
                .OrderBy(item => item.ProfileDistance)
                .ThenBy(item => item.Timestamp)
                .ThenBy(item => item.Channel, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (selectedRawCloneOrdered.Count > 0)
            {
                var firstRaw = selectedRawCloneOrdered.First();
                var lastRaw = selectedRawCloneOrdered.Last();
                newLine.StartTime = firstRaw.Timestamp;
                newLine.EndTime = lastRaw.Timestamp;

                if (TryGetRawCloneProjectedPosition(firstRaw, conv, out var startPos))
                {
                    newLine.StartUtmX = startPos.X;
                    newLine.StartUtmY = startPos.Y;
                }

                if (TryGetRawCloneProjectedPosition(lastRaw, conv, out var endPos))
                {
                    newLine.EndUtmX = endPos.X;
                    newLine.EndUtmY = endPos.Y;
                }
            }

            // Besides returning the stations, this call sets each clone's StationId to the station
            // it was grouped into. That is why it runs before the clones are added to the project
            // service.
            var stationStackClones = BuildManualLineStationStacksFromRaw(newLineNumber, rawStackClones);

            if (stationStackClones.Count == 0)
            {
                System.Windows.MessageBox.Show("No station stacks could be rebuilt from the cloned raw data.", "Create Line",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The line row, raw clones and station stacks are first added in memory;
            // SaveOnlyNewlyImportedDataAsync then writes them to the database.
            _temProjectService.UpsertSurveyLine(newLine);
            _temProjectService.AddRawStackDataRange(rawStackClones);
            _temProjectService.AddStationStackDataRange(stationStackClones);

            bool saved = await _temProjectService.SaveOnlyNewlyImportedDataAsync();

            if (!saved)
            {
                System.Windows.MessageBox.Show("Failed to save new line/stations to database.", "Save Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // After a successful save, the new line's raw data and stations are reloaded so the
            // in-memory lists hold the rows as stored. The station stacks built here carry
            // AveragedDataId 0.
            await _temProjectService.RefreshRawStackDataForLineAsync(newLineNumber);

            var cachedStationsForLine = _temProjectService.StationStackData
                .Where(stack => stack.LineNumber == newLineNumber)
                .ToList();

            // Cached stations for the new line are removed before reloading them from the
            // database, so each station appears only once. If there is no database service, they
            // are removed and not replaced.
            foreach (var stale in cachedStationsForLine)
            {
                _temProjectService.StationStackData.Remove(stale);
            }

            if (_temProjectService._databaseService != null)
            {
                var dbStations = await _temProjectService._databaseService.GetStationStackDataAsync(newLineNumber, null);
                foreach (var station in dbStations)
                {
                    _temProjectService.StationStackData.Add(station);
                }
            }

            UpdateLineDropdown();


            System.Windows.MessageBox.Show(
                $"New line {newLineNumber} created with {stationStackClones.Count} stations and {rawStackClones.Count} raw records.");

            // The flag is cleared before PlotAllMarkers receives it by ref, so plotting starts
            // from the unset zoom state.
            this.zoomlevelset = false;
            MapHelper.PlotAllMarkers(Map_window, ref zoomlevelset, _temProjectService);

            #endregion
        }

        /// <summary>
        /// Gives each clone a profile distance measured along the route from the first clone's
        /// along value, and stores it as both ProfileDistance and TotalSurveyDistance. Clones are
        /// sorted by along value, then timestamp, then channel ignoring case. A clone without a
        /// position gets +infinity and sorts last. Values are forced to never decrease, so a
        /// non-finite or smaller value takes the previous value. For example, along values 12.5, 20
        /// and 31 give 0, 7.5 and 18.5. A trailing clone without a position then repeats 18.5.
        /// </summary>
        private static void RecalculateManualLineRawProfileDistances(
            List<RawStackData> rawClones,
            List<(double X, double Y)> routeUtm,
            LatLngUTMConverter converter)
        {
            // Without clones or a route of at least two vertices, nothing is changed and every
            // profile distance stays at 0.
            if (rawClones == null || rawClones.Count == 0 || routeUtm == null || routeUtm.Count < 2)
            {
                return;
            }

            var projected = rawClones
                .Select(raw =>
                {
                    var hasPosition = TryGetRawCloneProjectedPosition(raw, converter, out var position);
                    var along = double.PositiveInfinity;
                    if (hasPosition)
                    {
                        DistanceToPolylineMeters(position.X, position.Y, routeUtm, out along);
                    }

                    return new
                    {
                        Raw = raw,
                        HasPosition = hasPosition,
                        Position = position,
                        Along = along
                    };
                })
                .ToList();

            var ordered = projected
                .OrderBy(item => item.Along)
                .ThenBy(item => item.Raw.Timestamp)
                .ThenBy(item => item.Raw.Channel, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (ordered.Count == 0)
            {
                return;
            }

            // If no clone has a position, startAlong is infinity, so infinity minus infinity is
            // NaN and every clone gets 0.
            var startAlong = ordered[0].Along;
            var cumulative = 0d;
            for (var i = 0; i < ordered.Count; i++)
            {
                var relative = ordered[i].Along - startAlong;
                if (!double.IsFinite(relative) || relative < cumulative)
                {
                    relative = cumulative;
                }

                ordered[i].Raw.ProfileDistance = relative;
                ordered[i].Raw.TotalSurveyDistance = relative;
                cumulative = relative;
            }
        }

        /// <summary>
        /// Groups the raw clones into stations using the configured station interval and stacks
        /// each group with TrapezProcessing. It returns station rows for the given line, sorted by
        /// profile distance and then StationId. Empty groups, groups without usable Rx/Tx specs,
        /// and groups the stacker returns null for are skipped. Station numbers still count those
        /// skipped groups, so IDs can jump, for example from _00001 to _00003.
        /// </summary>
        private List<StationStackData> BuildManualLineStationStacksFromRaw(int newLineNumber, List<RawStackData> rawClones)
        {
            var stationStackClones = new List<StationStackData>();
            if (_temProjectService == null || rawClones == null || rawClones.Count == 0)
            {
                return stationStackClones;
            }

            // A station interval that is zero or negative in the settings is replaced by 10.
            var stationInterval = UserSettings.Instance.StationInterval > 0d ? UserSettings.Instance.StationInterval : 10d;
            var (stationGroups, allRaw) = TrapezProcessing.GroupRawForProgressiveGatePositioning(rawClones, stationInterval);
            if (stationGroups.Count == 0)
            {
                return stationStackClones;
            }

            // The fallback specs row belongs to the positive RxTxSpecsId used by the most clones
            // whose lookup finds a row. With equal counts, the id that appears first wins, because
            // OrderByDescending keeps input order. If no such row exists, GetRxTxSpecs(null) is
            // used.
            var fallbackSpecs = rawClones
                    .Where(r => r.RxTxSpecsId.HasValue && r.RxTxSpecsId.Value > 0)
                    .GroupBy(r => r.RxTxSpecsId.Value)
                    .OrderByDescending(g => g.Count())
                    .Select(g => _temProjectService.GetRxTxSpecsById(g.Key))
                    .FirstOrDefault(info => info != null)
                ?? _temProjectService.GetRxTxSpecs(null);

            for (var stationIndex = 0; stationIndex < stationGroups.Count; stationIndex++)
            {
                var rawGroup = stationGroups[stationIndex];
                if (rawGroup == null || rawGroup.Count == 0)
                {
                    continue;
                }

                var stationId = $"{newLineNumber}_{ManualStationIdMarker}_{(stationIndex + 1).ToString("D5", CultureInfo.InvariantCulture)}";
                foreach (var raw in rawGroup)
                {
                    raw.StationId = stationId;
                }

                // A station's profile coordinate is the mean of its records' profile distances;
                // records at 40, 45 and 50 give 45.
                var profileCoordinate = rawGroup.Average(g => g.ProfileDistance);
                // Within a station, the most frequent positive RxTxSpecsId is chosen. If the group
                // has none, the result is null and the fallback row is used when the lookup
                // returns nothing.
                var rxTxSpecsId = rawGroup
                    .Where(g => g.RxTxSpecsId.HasValue && g.RxTxSpecsId.Value > 0)
                    .GroupBy(g => g.RxTxSpecsId.Value)
                    .OrderByDescending(g => g.Count())
                    .Select(g => (long?)g.Key)
                    .FirstOrDefault();

                var rxTxSpecsRow = _temProjectService.GetRxTxSpecsById(rxTxSpecsId) ?? fallbackSpecs;
                var rxTxSpecs = rxTxSpecsRow?.RxTxSpecs;
                if (rxTxSpecs == null)
                {
                    continue;
                }

                var stationStack = TrapezProcessing.StackStationFromRawWithProgressiveGatePositioning(
                    rawGroup,
                    rxTxSpecs,
                    stationIndex + 1,
                    profileCoordinate,
                    allRaw);

                if (stationStack == null)
                {
                    continue;
                }

                var station = new StationStackData
                {
                    AveragedDataId = 0,
                    LineNumber = newLineNumber,
                    StationId = stationId,
                    UtmX = stationStack.UTMx,
                    UtmY = stationStack.UTMy,
                    UtmZ = stationStack.Elevation,
                    Latitude = stationStack.Latitude,
                    Longitude = stationStack.Longitude,
                    Elevation = stationStack.Elevation,
                    AuxGpsLatitude = stationStack.AuxGpsLatitude,
                    AuxGpsLongitude = stationStack.AuxGpsLongitude,
                    AuxGpsElevation = stationStack.AuxGpsElevation,
                    Timestamp = stationStack.AverageTimestamp,
                    ProfileDistance = stationStack.ProfileCoordinate,
                    TotalSurveyDistance = stationStack.ProfileCoordinate,
                    WaterDepth = null,
                    RxTxDistance = stationStack.rxtxdist,
                    RxTxDistanceBField = stationStack.rxtxdistBField,
                    RxTxDistanceGPSBased = stationStack.rxtxdistGPSBased,
                    RxCoilHeight = rxTxSpecs.RxCoilXYZPos != null && rxTxSpecs.RxCoilXYZPos.Length > 2 ? rxTxSpecs.RxCoilXYZPos[2] : 0,
                    TxCoilHeight = rxTxSpecs.TxLoopXYZPos != null && rxTxSpecs.TxLoopXYZPos.Length > 2 ? rxTxSpecs.TxLoopXYZPos[2] : 0,
                    RxTxSpecsId = rxTxSpecsRow != null ? rxTxSpecsRow.RxTxSpecsId : rxTxSpecsId
                };

                // LM and HM arrays are copied only when the stacker produced that channel's data,
                // and null arrays inside it become empty arrays.
                if (stationStack.LMChannelData is { } lmData)
                {
                    station.LM_VoltageValues = lmData.StackedTaperedData ?? Array.Empty<double>();
                    station.LM_VoltageValues_STD = lmData.StackedStandardDeviation ?? Array.Empty<double>();
                    station.LM_InUseFlags = lmData.FilterFlags ?? Array.Empty<int>();
                }

                if (stationStack.HMChannelData is { } hmData)
                {
                    station.HM_VoltageValues = hmData.StackedTaperedData ?? Array.Empty<double>();
                    station.HM_VoltageValues_STD = hmData.StackedStandardDeviation ?? Array.Empty<double>();
                    station.HM_InUseFlags = hmData.FilterFlags ?? Array.Empty<int>();
                }

                // The standard deviations are widened around the first sign change in each
                // channel's voltages before the station is stored.
                InflateStdNearSignReversal(station);

                stationStackClones.Add(station);
            }

            return stationStackClones
                .OrderBy(s => s.ProfileDistance)
                .ThenBy(s => s.StationId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Applies the sign-reversal widening to the LM and HM channels on their own and stores the
        /// resulting arrays back on the station.
        /// </summary>
        private static void InflateStdNearSignReversal(StationStackData station)
        {
            if (station == null)
            {
                return;
            }

            station.LM_VoltageValues_STD = ApplySignReversalStdInflation(station.LM_VoltageValues, station.LM_VoltageValues_STD);
            station.HM_VoltageValues_STD = ApplySignReversalStdInflation(station.HM_VoltageValues, station.HM_VoltageValues_STD);
        }

        /// <summary>
        /// Returns a standard deviation array that matches the voltages in length and has minimum
        /// values around the first sign change. A null std becomes 0.03 for each gate. A std of a
        /// different length is copied into a new array and padded with 0.03, so voltages of length
        /// 5 with std [a, b, c] give [a, b, c, 0.03, 0.03]. When the lengths already match, the
        /// given array is raised in place and returned. Empty or null voltages return std
        /// unchanged.
        /// </summary>
        private static double[] ApplySignReversalStdInflation(double[] voltages, double[] std)
        {
            if (voltages == null || voltages.Length == 0)
            {
                return std;
            }

            if (std == null)
            {
                std = Enumerable.Repeat(0.03, voltages.Length).ToArray();
            }
            else if (std.Length != voltages.Length)
            {
                var resized = new double[voltages.Length];
                var copyLength = Math.Min(std.Length, voltages.Length);
                if (copyLength > 0)
                {
                    Array.Copy(std, resized, copyLength);
                }

                for (var i = copyLength; i < voltages.Length; i++)
                {
                    resized[i] = 0.03;
                }

                std = resized;
            }

            var signReversalIndex = FindFirstSignChangeIndex(voltages);
            if (!signReversalIndex.HasValue)
            {
                return std;
            }

            // Minimums fall off with distance from the change index: 0.2 at the index, then 0.15,
            // 0.10, 0.07 and 0.05 at one to four gates on either side. Indices outside the array
            // are ignored. Each value is only raised to its minimum, so with i0 = 6, std[6] = 0.05
            // becomes 0.2 while std[5] = 0.3 stays 0.3.
            var i0 = signReversalIndex.Value;
            InflateStdAtIndex(std, i0, 0.2);
            InflateStdAtIndex(std, i0 - 1, 0.15);
            InflateStdAtIndex(std, i0 + 1, 0.15);
            InflateStdAtIndex(std, i0 - 2, 0.10);
            InflateStdAtIndex(std, i0 + 2, 0.10);
            InflateStdAtIndex(std, i0 - 3, 0.07);
            InflateStdAtIndex(std, i0 + 3, 0.07);
            InflateStdAtIndex(std, i0 - 4, 0.05);
            InflateStdAtIndex(std, i0 + 4, 0.05);

            return std;
        }

        /// <summary>
        /// Returns the index of the first value whose sign differs from the first clearly nonzero
        /// value, or null if the sign never changes. Values within the tolerance of zero, and NaN,
        /// are skipped, so [1e-5, 0, -2e-6] returns 2. The returned index is the first value after
        /// the change, not the one before it.
        /// </summary>
        private static int? FindFirstSignChangeIndex(double[] values, double tolerance = 1e-18)
        {
            var previousSign = 0;
            for (var i = 0; i < values.Length; i++)
            {
                var sign = SignWithTolerance(values[i], tolerance);
                if (sign == 0)
                {
                    continue;
                }

                if (previousSign == 0)
                {
                    previousSign = sign;
                    continue;
                }

                if (sign != previousSign)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Treats NaN and values within the tolerance of zero as having no sign; infinities count
        /// as +1 or -1.
        /// </summary>
        private static int SignWithTolerance(double value, double tolerance)
        {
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

        /// <summary>
        /// Raises std[index] to at least the given minimum. An out-of-range index is ignored, which
        /// lets callers pass neighbours past either end. A NaN, infinite or negative entry is first
        /// reset to 0 and so ends up exactly at the minimum.
        /// </summary>
        private static void InflateStdAtIndex(double[] std, int index, double floor)
        {
            if (std == null || index < 0 || index >= std.Length)
            {
                return;
            }

            if (!double.IsFinite(std[index]) || std[index] < 0)
            {
                std[index] = 0;
            }

            if (std[index] < floor)
            {
                std[index] = floor;
            }
        }
    }
}
