/*
 * Stacks raw gated voltage records into stations along a survey line.
 * GroupRawForProgressiveGatePositioning sorts records by ProfileDistance and cuts them into
 * fixed-width station windows. For each group, StackStationFromRawWithProgressiveGatePositioning
 * averages positions and times, then calls MedianLoop once per channel. MedianLoop binary-searches
 * the whole line with LowerBound/UpperBound in a window around the group's mean distance that
 * widens by a tenth of StationInterval per gate, rejects spikes by modified Z-score, averages the
 * rest and sets gate flags. The list given to the binary searches must be sorted ascending by
 * ProfileDistance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TEMImage_Beta.Processing;
using TEMImager;
using TEMImager.Services;

namespace TEMImage_Beta.Processing
{
    // Port of ALT_stationstack/trapez_processing.m (MATLAB)
    // Station stacking with progressive gate positioning.
    //
    // Algorithm:
    // 1. Partition data into station windows using ProfileDistance
    // 2. Per gate: ProfileDistance window around the station centre, widening with gate index
    // 3. Per gate: modified Z-score outlier rejection
    // 4. Per channel: SmoothnessFilter_stationstack post-stacking QC
    public static class TrapezProcessing
    {
        /// <summary>
        /// Partition raw data into station-sized groups using a fixed station window along ProfileDistance.
        /// </summary>
        public static (List<List<RawStackData>> groups, List<RawStackData> allSortedByProfileDistance)
            GroupRawForProgressiveGatePositioning(IEnumerable<RawStackData> rawItems,
                                                   double stationSpacingMeters = 10.0)
        {
            // Sorting by distance with timestamp as tie-break lets the two-pointer scan below walk
            // each window once, and records at equal distance keep time order inside a group.
            var allSortedByProfileDistance = rawItems
                .OrderBy(r => r.ProfileDistance)
                .ThenBy(r => r.Timestamp)
                .ToList();

            var groups = new List<List<RawStackData>>();
            if (allSortedByProfileDistance.Count == 0)
                return (groups, allSortedByProfileDistance);

            var maxProfileDistance = allSortedByProfileDistance[^1].ProfileDistance;
            int startIndex = 0;
            int endIndex = 0;
            int totalCount = allSortedByProfileDistance.Count;

            // Stations sit at 0, spacing, 2×spacing and so on until a window reaches the last distance; a window
            // centred on each covers [target − spacing/2, target + spacing/2).
            for (double targetDist = 0.0; targetDist - stationSpacingMeters / 2.0 <= maxProfileDistance; targetDist += stationSpacingMeters)
            {
                double windowStart = targetDist - stationSpacingMeters / 2.0;
                double windowEnd = targetDist + stationSpacingMeters / 2.0;

                // The first window would start at −spacing/2; clamping it to 0 gives [0,
                // spacing/2), so records with negative ProfileDistance are passed over and land in
                // no group. Example with spacing 10 and largest distance 23: windows are [0,5),
                // [5,15), [15,25), then target 30 stops the loop because 25 > 23.
                if (targetDist == 0.0)
                    windowStart = 0.0;

                // startIndex and endIndex only move forward, so the loop is one linear pass;
                // consecutive windows share edges and each record lands in at most one group.
                while (startIndex < totalCount &&
                       allSortedByProfileDistance[startIndex].ProfileDistance < windowStart)
                {
                    startIndex++;
                }

                // On the first window startIndex can pass endIndex, still 0, after skipping
                // negative distances; lifting endIndex keeps count non-negative.
                if (endIndex < startIndex)
                    endIndex = startIndex;

                while (endIndex < totalCount &&
                       allSortedByProfileDistance[endIndex].ProfileDistance < windowEnd)
                {
                    endIndex++;
                }

                int count = endIndex - startIndex;
                // Empty windows add no group, so a group's list index need not equal its target
                // distance divided by the spacing, and the target itself is not returned.
                if (count > 0)
                {
                    var group = new List<RawStackData>(count);
                    for (int i = startIndex; i < endIndex; i++)
                        group.Add(allSortedByProfileDistance[i]);
                    groups.Add(group);
                }
            }

            return (groups, allSortedByProfileDistance);
        }

        /// <summary>
        /// Single-station path: stack one station group with progressive gate positioning.
        /// </summary>
        public static StackedStation StackStationFromRawWithProgressiveGatePositioning(
            List<RawStackData> group,
            RxTxSpecs rxTxSpecs,
            int stationId,
            double targetProfileDistance,
            List<RawStackData> allRawForLine)
        {
            if (group == null || group.Count == 0)
                return null;

            // AverageSafe returns 0 when no value is present, so a group without latitudes gets
            // 0.0 rather than NaN; optional coordinates are averaged only over records that have
            // them.
            double stationAverageLatitude = AverageSafe(group
                .Where(g => g.Latitude.HasValue)
                .Select(g => g.Latitude!.Value));
            double stationAverageLongitude = AverageSafe(group
                .Where(g => g.Longitude.HasValue)
                .Select(g => g.Longitude!.Value));
            double stationAverageUtmX = AverageSafe(group.Select(g => g.UtmX));
            double stationAverageUtmY = AverageSafe(group.Select(g => g.UtmY));
            double stationAverageElevation = AverageSafe(group
                .Where(g => g.Elevation.HasValue)
                .Select(g => g.Elevation!.Value));
            double stationAverageLatitude2 = AverageSafe(group
                .Where(g => g.AuxGpsLatitude.HasValue)
                .Select(g => g.AuxGpsLatitude!.Value));
            double stationAverageLongitude2 = AverageSafe(group
                .Where(g => g.AuxGpsLongitude.HasValue)
                .Select(g => g.AuxGpsLongitude!.Value));
            double stationAverageElevation2 = AverageSafe(group
                .Where(g => g.AuxGpsElevation.HasValue)
                .Select(g => g.AuxGpsElevation!.Value));

            // RxTxDistance averaged from positive values; falls back to the Rx coil x position
            double rxTxDist = AverageSafe(group
                .Where(g => g.RxTxDistance > 0)
                .Select(g => g.RxTxDistance));
            // A zero average means no record had a positive distance, because AverageSafe returns
            // 0 for an empty sequence. Only this distance gets the coil-position fallback; the
            // B-field and GPS-based distances stay 0.
            if (rxTxDist == 0.0)
                rxTxDist = rxTxSpecs.RxCoilXYZPos[0];

            // RxTxDistance averaged from non-zero datastacks (B-field and GPS hardware values)
            double rxTxDistBField = AverageSafe(group.Where(g => g.RxTxDistanceBField > 0).Select(g => g.RxTxDistanceBField));
            double rxTxDistGPSBased = AverageSafe(group.Where(g => g.RxTxDistanceGPSBased > 0).Select(g => g.RxTxDistanceGPSBased));

            // The median is less pulled by a stray timestamp than a mean would be; an even count
            // gives the midpoint of the middle two.
            DateTime averageTimestamp = GetMedianDateTime(group.Select(g => g.Timestamp).ToArray());

            double dataInterval = TEMImager.UserSettings.Instance.StationInterval;

            // gateIncrement is 10% of the station interval, so an interval of 10 m widens each
            // later gate's window by 1 m. The whole line is sorted by ProfileDistance because
            // LowerBound and UpperBound binary-search it.
            var (gateIncrement, allSorted) = (dataInterval * 0.1, allRawForLine
                .OrderBy(r => r.ProfileDistance)
                .ToList());

            // Channel counts match Channel case-insensitively, so records with any other channel
            // name count toward TotalDatastacks only.
            var stationResult = new StackedStation
            {
                StationId = stationId,
                Latitude = stationAverageLatitude,
                Longitude = stationAverageLongitude,
                AuxGpsLatitude = stationAverageLatitude2,
                AuxGpsLongitude = stationAverageLongitude2,
                AuxGpsElevation = stationAverageElevation2,
                UTMx = stationAverageUtmX,
                UTMy = stationAverageUtmY,
                UTMZone = "",
                AverageTimestamp = averageTimestamp,
                TotalDatastacks = group.Count,
                LMDatastackCount = group.Count(r => string.Equals(r.Channel, "LM", StringComparison.OrdinalIgnoreCase)),
                HMDatastackCount = group.Count(r => string.Equals(r.Channel, "HM", StringComparison.OrdinalIgnoreCase)),
                ProfileCoordinate = targetProfileDistance,
                Elevation = stationAverageElevation,
                rxtxdist = rxTxDist,
                rxtxdistBField = rxTxDistBField,
                rxtxdistGPSBased = rxTxDistGPSBased
            };

            // LM channel
            if (rxTxSpecs.LM_GateCentreTime != null && rxTxSpecs.LM_GateCentreTime.Length > 0)
                stationResult.LMChannelData = MedianLoop("LM", rxTxSpecs.LM_GateCentreTime, ref group, ref gateIncrement, ref allSorted);

            // HM channel
            if (rxTxSpecs.HM_GateCentreTime != null && rxTxSpecs.HM_GateCentreTime.Length > 0)
                stationResult.HMChannelData = MedianLoop("HM", rxTxSpecs.HM_GateCentreTime, ref group, ref gateIncrement, ref allSorted);

            return stationResult;
        }
        /// <summary>
        /// Returns one flag per value, true meaning keep. Example: values 1,2,3,4,100 have median 3
        /// and absolute deviations 2,1,0,1,97 with median 1; 100 scores 0.6745·97 ≈ 65.4 and is
        /// rejected, while 1 scores about 1.35 and is kept.
        /// </summary>
        private static bool[] BuildModifiedZScoreMask(List<double> values, double threshold)
        {
            if (values == null || values.Count == 0)
                return Array.Empty<bool>();

            var mask = new bool[values.Count];
            var median = ComputeMedian(values);
            var absoluteDeviations = values.Select(v => Math.Abs(v - median)).ToList();
            var medianAbsoluteDeviation = ComputeMedian(absoluteDeviations);

            // A MAD near zero, as when more than half the values are equal, would divide by zero,
            // so every value is kept instead.
            if (medianAbsoluteDeviation < 1e-12)
            {
                for (int i = 0; i < mask.Length; i++)
                    mask[i] = true;
                return mask;
            }

            // Modified Z-score using MAD (Median Absolute Deviation).
            // 0.6745 scales MAD to be comparable to standard deviation for normal distributions,
            // so threshold 3.5 is equivalent to ~3.5 standard deviations (99.95% confidence).
            for (int i = 0; i < values.Count; i++)
            {
                var modifiedZScore = 0.6745 * (values[i] - median) / medianAbsoluteDeviation;
                mask[i] = Math.Abs(modifiedZScore) < threshold;
            }

            return mask;
        }

        /// <summary>
        /// Drops non-finite values before sorting and returns 0 for null, empty or all-non-finite
        /// input; an even count averages the middle two, so 1,3,5,9 gives 4.
        /// </summary>
        private static double ComputeMedian(IReadOnlyList<double> values)
        {
            if (values == null || values.Count == 0) return 0.0;
            var ordered = values.Where(v => double.IsFinite(v))
                               .OrderBy(v => v)
                               .ToList();
            if (ordered.Count == 0) return 0.0;
            int mid = ordered.Count / 2;
            return ordered.Count % 2 == 0
                ? (ordered[mid - 1] + ordered[mid]) * 0.5
                : ordered[mid];
        }

        /// <summary>
        /// Returns DateTime.MinValue for null or empty input. For an even count it adds half the
        /// tick gap to the earlier time rather than summing ticks, which could exceed the DateTime
        /// range. A result built from ticks has Kind Unspecified, while an odd count returns the
        /// stored middle value with its own Kind.
        /// </summary>
        private static DateTime GetMedianDateTime(DateTime[] dateTimes)
        {
            if (dateTimes == null || dateTimes.Length == 0)
                return DateTime.MinValue;

            var sorted = dateTimes.OrderBy(dt => dt.Ticks).ToArray();
            int count = sorted.Length;
            if (count % 2 == 0)
            {
                var a = sorted[(count / 2) - 1];
                var b = sorted[count / 2];
                return new DateTime(a.Ticks + (b.Ticks - a.Ticks) / 2);
            }

            return sorted[count / 2];
        }

        /// <summary>
        /// Averages only finite values, since IsFinite already excludes NaN, and returns 0 for
        /// null, empty or all-non-finite input. Callers therefore cannot tell a missing value from
        /// a real zero mean, and the rxTxDist fallback treats 0 as missing.
        /// </summary>
        public static double AverageSafe(IEnumerable<double> sequence)
        {
            if (sequence == null) return 0.0;
            var filtered = sequence.Where(v => !double.IsNaN(v) && double.IsFinite(v)).ToArray();
            if (filtered.Length == 0) return 0.0;
            double sum = 0;
            for (int i = 0; i < filtered.Length; i++) sum += filtered[i];
            return sum / filtered.Length;
        }

        /// <summary>
        /// Binary search on a list sorted ascending by ProfileDistance, returning the first index
        /// whose distance is not below value, or Count. Paired with UpperBound it gives the index
        /// range of the closed interval [start, end]; distances 0,5,5,10 give LowerBound(5)=1 and
        /// UpperBound(5)=3.
        /// </summary>
        internal static int LowerBound(List<RawStackData> list, double value)
        {
            int lo = 0, hi = list.Count;
            while (lo < hi) { int m = (lo + hi) >> 1; if (list[m].ProfileDistance < value) lo = m + 1; else hi = m; }
            return lo;
        }

        /// <summary>
        /// Returns the first index whose distance exceeds value, or Count, so records equal to
        /// value fall before it.
        /// </summary>
        internal static int UpperBound(List<RawStackData> list, double value)
        {
            int lo = 0, hi = list.Count;
            while (lo < hi) { int m = (lo + hi) >> 1; if (list[m].ProfileDistance <= value) lo = m + 1; else hi = m; }
            return lo;
        }

        // ================================================================
        // MedianLoop: per-channel stacking with FilterFlags
        // ================================================================
        private static StackedChannelData? MedianLoop(
            string channel,
            double[] centerTimesSeconds,
            ref List<RawStackData> group,
            ref double gateIncrement,
            ref List<RawStackData> allSorted)
        {
            if (centerTimesSeconds == null || centerTimesSeconds.Length == 0)
                return null;

            int gateCount = centerTimesSeconds.Length;
            var stackedData = new double[gateCount];
            var stackedSD = new double[gateCount];
            var inUse = new int[gateCount];
            // The window is centred on the mean ProfileDistance of the group's records, not on the
            // station's target distance.
            double center = AverageSafe(group.Select(g => g.ProfileDistance));

            for (int gate = 0; gate < gateCount; gate++)
            {
                // Each later gate looks wider along the line: with StationInterval 10 and
                // increment 1, gate 0 spans [c−5, c+5] and gate 9 spans [c−9.5, c+9.5]. The window
                // is closed at both ends, is clamped at 0 and may take records from neighbouring
                // stations.
                double windowWidth = UserSettings.Instance.StationInterval + gate * gateIncrement;
                double windowStart = Math.Max(0.0, center - windowWidth / 2.0);
                double windowEnd = center + windowWidth / 2.0;

                int startIdx = LowerBound(allSorted, windowStart);
                int endIdx = UpperBound(allSorted, windowEnd);

                var sampleValues = new List<double>();
                for (int i = startIdx; i < endIdx; i++)
                {
                    var raw = allSorted[i];
                    if (!string.Equals(raw.Channel, channel, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Records too short for this gate, with the gate marked unused, or with a
                    // non-finite or zero value are skipped instead of failing.
                    if (raw.VoltageValues == null || gate >= raw.VoltageValues.Length)
                        continue;
                    if (raw.InUseFlag == null || gate >= raw.InUseFlag.Length || raw.InUseFlag[gate] == 0)
                        continue;
                    var value = raw.VoltageValues[gate];
                    if (!double.IsFinite(value) || value == 0.0)
                        continue;
                    sampleValues.Add(value);
                }

                // Gates with no usable samples keep value 0, SD 0 and inUse 0.
                if (sampleValues.Count > 0)
                {
                    var mask = BuildModifiedZScoreMask(sampleValues, Proc_Inv_Settings.SpikeFilter.SpikeThreshold);

                    var filtered = new List<double>(sampleValues.Count);
                    for (int i = 0; i < sampleValues.Count; i++)
                        if (mask[i]) filtered.Add(sampleValues[i]);
                    // If the mask rejected every sample, all samples are used, so the mean below,
                    // the stacked value, never sees an empty list.
                    if (filtered.Count == 0) filtered.AddRange(sampleValues);

                    double avgVal = filtered.Average();
                    stackedData[gate] = avgVal;

                    if (filtered.Count > 1)
                    {
                        double sumSq = 0.0;
                        for (int i = 0; i < filtered.Count; i++)
                        {
                            var diff = filtered[i] - avgVal;
                            sumSq += diff * diff;
                        }
                        // Population standard deviation divided by √n gives the standard error of
                        // the mean, which is made relative to |mean| and combined in quadrature
                        // with a 3% floor. Example: 4 samples with mean 100 and population SD 10
                        // give 5, ratio 0.05 and SD √(0.0025+0.0009) ≈ 0.058.
                        double stdVal = Math.Sqrt(Math.Max(0.0, sumSq / filtered.Count)) / Math.Sqrt(filtered.Count);
                        double stdRatio = Math.Abs(avgVal) > 1e-20 ? stdVal / Math.Abs(avgVal) : 0.03;
                        stackedSD[gate] = Math.Sqrt(stdRatio * stdRatio + 0.03 * 0.03);
                    }
                    else
                    {
                        // One sample has no spread, so it gets the 3% ratio combined with the
                        // floor: √0.0018 ≈ 0.042.
                        stackedSD[gate] = Math.Sqrt(0.03 * 0.03 + 0.03 * 0.03);
                    }
                    inUse[gate] = 1;
                }
            }

            // ================================================================
            // Smoothness filter (port of trapez_processing.m)
            // ================================================================
            bool[] flags = Array.Empty<bool>();
            if (stackedData.Length > 0 && centerTimesSeconds.Length > 0)
            {
                // Channel HM, in any case, selects the HM_*_avg settings; every other channel name
                // gets the LM_*_avg set.
                flags = Processing.SmoothnessFilter_stationstack(
                    stackedData, centerTimesSeconds,
                    string.Equals(channel, "HM", StringComparison.OrdinalIgnoreCase) ? Proc_Inv_Settings.SmoothnessFilter.HM_Threshold_avg : Proc_Inv_Settings.SmoothnessFilter.LM_Threshold_avg,
                    string.Equals(channel, "HM", StringComparison.OrdinalIgnoreCase) ? Proc_Inv_Settings.SmoothnessFilter.HM_NSkipEarlyGates_avg : Proc_Inv_Settings.SmoothnessFilter.LM_NSkipEarlyGates_avg,
                    string.Equals(channel, "HM", StringComparison.OrdinalIgnoreCase) ? Proc_Inv_Settings.SmoothnessFilter.HM_NBackStep_avg : Proc_Inv_Settings.SmoothnessFilter.LM_NBackStep_avg,
                    string.Equals(channel, "HM", StringComparison.OrdinalIgnoreCase) ? Proc_Inv_Settings.SmoothnessFilter.HM_StartTime_avg : Proc_Inv_Settings.SmoothnessFilter.LM_StartTime_avg,
                    string.Equals(channel, "HM", StringComparison.OrdinalIgnoreCase) ? Proc_Inv_Settings.SmoothnessFilter.HM_EndTime_avg : Proc_Inv_Settings.SmoothnessFilter.LM_EndTime_avg,
                    true, false);
            }

            // Converts the boolean flags to 1/0; gates past the end of the returned array count as
            // rejected.
            var flagsArray = new int[gateCount];
            for (int gate = 0; gate < gateCount; gate++)
                flagsArray[gate] = (gate < flags.Length && flags[gate]) ? 1 : 0;

            // Additional relative-SD check: reject gates where relative SD exceeds 25%
            for (int gate = 0; gate < gateCount; gate++)
                if (stackedSD[gate] > Proc_Inv_Settings.SimpleFilters.MaxStd)
                    flagsArray[gate] = 0;

            // ================================================================
            // Validity checks (MATLAB LM_valid / HM_valid)
            // HM: >= 3 valid gates, LM: >= 1 valid gate
            // ================================================================
            if (string.Equals(channel, "HM", StringComparison.OrdinalIgnoreCase))
            {
                // Fewer than 3 surviving gates clears every HM flag; channel names other than LM
                // or HM skip both minimum-gate checks.
                if (flagsArray.Count(f => f == 1) < Proc_Inv_Settings.SimpleFilters.HM_MinValidGates)
                    for (int i = 0; i < gateCount; i++) flagsArray[i] = 0;
            }
            else if (string.Equals(channel, "LM", StringComparison.OrdinalIgnoreCase))
            {
                if (flagsArray.Count(f => f == 1) < Proc_Inv_Settings.SimpleFilters.LM_MinValidGates)
                    for (int i = 0; i < gateCount; i++) flagsArray[i] = 0;
            }

            // Open and close times are left empty, and DatastackCount is the size of the whole
            // station group across all channels, not the number of samples used for a gate.
            return new StackedChannelData
            {
                StackedTaperedData = stackedData,
                StackedStandardDeviation = stackedSD,
                OpenTimes = Array.Empty<double>(),
                CenterTimes = centerTimesSeconds,
                CloseTimes = Array.Empty<double>(),
                GateCount = gateCount,
                DatastackCount = group.Count,
                FilterFlags = flagsArray
            };
        }
    }
}
