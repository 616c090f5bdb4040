/*
 * Applies bulk, in-place edits to the raw and station stacks held by a shared project service:
 * zeroing LM gate flags that lie near in time to HM stacks whose flags are all zero, clearing or
 * restoring chosen gate indices, and negating voltage arrays. Every public operation follows the
 * same order: it checks that data is loaded, changes arrays directly on the service's objects,
 * marks each changed raw stack and line as modified, optionally reprocesses the changed lines, and
 * saves only when asked and when something changed. Reprocessing and saving rely on the earlier
 * modified marks. Problems come back as a result record with Success false, and the optional
 * progress callback receives a fraction from 0 to 1 and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TEMImager.Services;
using TEMImage_Beta.Processing;

namespace TEMImager.DataProcessing
{
    /// <summary>
    /// Advanced, high-impact batch operations that directly modify project data.
    /// These should be treated as "power tools" that can save and reprocess data.
    /// </summary>
    public class AdvancedProcessing
    {
        /// <summary>
        /// Single source of project data; all edits happen on the objects it exposes, so changes
        /// are visible to the rest of the program before any save.
        /// </summary>
        private readonly TEMProjectService _projectService;

        public AdvancedProcessing(TEMProjectService projectService)
        {
            // A null service is rejected here, so every method can use the field without a null
            // check.
            _projectService = projectService ?? throw new ArgumentNullException(nameof(projectService));
        }

        /// <summary>
        /// Sync HM bad-gate zeroing to LM for a project and optionally re-run processing.
        /// - Finds HM stacks where every gate flag is 0
        /// - Finds LM stacks whose timestamps are within the HM timestamp +/- the time buffer (default 0.5s),
        ///   either the nearest one or all of them when zeroAllMatches is set
        /// - For any matched LM stack that is not already all zero, set all LM flags to 0
        /// Optionally reprocess all modified lines and/or save project changes.
        /// </summary>
        public async Task<SyncResult> SyncHmZeroFlagsToLmAsync(
            bool saveAfter = true,
            bool reprocessAllLines = true,
            Action<double, string>? progress = null,
            double? explicitTimeBufferSeconds = null,
            bool zeroAllMatches = false)
        {
            // Nothing is changed and no progress is reported when no project is loaded.
            if (!_projectService.IsDataLoaded)
                return new SyncResult(false, 0, 0, "Project data not loaded");

            int modifiedLmStacks = 0;
            var modifiedLines = new HashSet<int>();
            const double TIME_BUFFER_SECONDS = 0.5; // fallback default; can be parameterized with explicitTimeBufferSeconds

            const double timeBufferSec = TIME_BUFFER_SECONDS;
            // A missing, zero or negative buffer falls back to 0.5 s. For example, 1.2 gives 1.2,
            // while null, 0 or -3 all give 0.5.
            double activeTimeBuffer = (explicitTimeBufferSeconds ?? timeBufferSec) > 0 ? (explicitTimeBufferSeconds ?? timeBufferSec) : timeBufferSec;

            // Preload raw data per line for quick lookup
            var rawsByLine = _projectService.RawStackData
                .GroupBy(r => r.LineNumber)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Quick upfront count for progress reporting
            int totalTargetedHm = 0;
            // Uses the same predicate as the candidate filter below, so processedHm reaches this
            // total exactly on the last candidate and the final progress report fires.
            foreach (var kvp in rawsByLine)
            {
                // An HM stack counts only if it has a non-empty flag array and every flag is 0; a
                // null or empty array never counts as all zero.
                totalTargetedHm += kvp.Value.Count(r => r.Channel == "HM" && r.InUseFlag != null && r.InUseFlag.Length > 0 && r.InUseFlag.All(f => f == 0));
            }

            // With nothing to do, the loops below find no candidates and the method goes on to
            // return "No LM stacks required syncing".
            if (totalTargetedHm == 0)
            {
                progress?.Invoke(0.0, "No HM all-zero stacks found");
            }

            int processedHm = 0;
            // Matching stays within one line: an HM stack is only compared with LM stacks that
            // have the same LineNumber.
            foreach (var (lineNumber, lines) in rawsByLine)
            {
                // Sorting by time matters for the nearest-only search, because ties keep the
                // earlier stack.
                var lmList = lines.Where(x => x.Channel == "LM")
                                   .OrderBy(x => x.Timestamp)
                                   .ToList();
                var hmCandidates = lines.Where(r => r.Channel == "HM" &&
                                                    r.InUseFlag != null &&
                                                    r.InUseFlag.Length > 0 &&
                                                    r.InUseFlag.All(f => f == 0))
                                          .ToList();
                // Lines without targeted HM stacks are skipped, so they never reach modifiedLines
                // or reprocessing.
                if (!hmCandidates.Any()) continue;

                foreach (var hm in hmCandidates)
                {
                    processedHm++;

                    // Reports every 25th HM stack and the last one. For example, with 60 targets
                    // it reports at 25, 50 and 60.
                    if (processedHm % 25 == 0 || processedHm == totalTargetedHm)
                    {
                        var pct = totalTargetedHm > 0 ? (double)processedHm / totalTargetedHm : 1.0;
                        progress?.Invoke(pct, $"Syncing HM zeros {processedHm}/{totalTargetedHm} (Line {lineNumber})");
                    }
                    // Find matching LM stacks (either all within buffer OR nearest-only)
                    List<RawStackData> matches;
                    // In all-matches mode every LM stack within the buffer is zeroed. Otherwise at
                    // most one is, the closest within the buffer.
                    if (zeroAllMatches)
                    {
                        // The bound is inclusive: with a 0.5 s buffer, an LM stack exactly 0.5 s
                        // away still matches.
                        matches = lmList.Where(lm => Math.Abs((lm.Timestamp - hm.Timestamp).TotalSeconds) <= activeTimeBuffer).ToList();
                    }
                    else
                    {
                        var nearest = FindNearestByTime(lmList, hm.Timestamp, activeTimeBuffer);
                        matches = nearest == null ? new List<RawStackData>() : new List<RawStackData> { nearest };
                    }

                    if (!matches.Any()) continue;

                    foreach (var lmRaw in matches)
                    {
                        // A null or empty flag array is treated as needing zeroing; a stack whose
                        // flags are already all zero is skipped. Once an LM stack's flags are all
                        // zero, later HM matches skip it and do not count it again.
                        bool hasNonZero = lmRaw.InUseFlag == null ||
                                          lmRaw.InUseFlag.Length == 0 ||
                                          lmRaw.InUseFlag.Any(f => f != 0);
                        if (!hasNonZero) continue;

                        // Zero all flags for this LM stack
                        if (lmRaw.InUseFlag == null || lmRaw.InUseFlag.Length == 0)
                        {
                            // A missing or empty flag array is replaced with one zero per voltage
                            // sample. With no voltage array, the result is an empty array.
                            lmRaw.InUseFlag = Enumerable.Repeat(0, lmRaw.VoltageValues?.Length ?? 0).ToArray();
                        }
                        else
                        {
                            // Flags are cleared in place, so any other holder of this array sees
                            // the change.
                            for (int i = 0; i < lmRaw.InUseFlag.Length; i++)
                            {
                                lmRaw.InUseFlag[i] = 0;
                            }
                        }

                        // Marks the raw stack for the save step; modifiedLines also drives which
                        // lines get reprocessed.
                        _projectService.MarkRawAsModified(lmRaw.RawDataId);
                        modifiedLines.Add(lineNumber);
                        modifiedLmStacks++;
                    }
                }
            }

            if (modifiedLines.Any())
            {
                // Marks all touched lines as a batch after every edit has been made.
                _projectService.MarkLinesAsModified(modifiedLines);
            }

            int totalStationsUpdated = 0;
            // Only LM is reprocessed here because only LM flags were changed.
            if (reprocessAllLines && modifiedLines.Any())
            {
                int done = 0;
                // Lines are reprocessed in ascending order.
                foreach (var line in modifiedLines.OrderBy(x => x))
                {
                    var (ok, stations, err) = Processing.ReprocessLineAuto(line, _projectService, ChannelToProcess.LM);
                    if (!ok)
                    {
                        // The first failure stops the loop and returns at once. Later lines are
                        // not reprocessed, no save happens, and the flag edits remain in memory
                        // and marked modified.
                        return new SyncResult(false, modifiedLmStacks, totalStationsUpdated, $"Reprocess failed for line {line}: {err}");
                    }
                    totalStationsUpdated += stations;
                    done++;
                    // Progress here is fixed at 1.0, with the message carrying the line count.
                    progress?.Invoke(1.0, $"Reprocessed {done}/{modifiedLines.Count} modified lines");
                }
            }

            if (saveAfter)
            {
                // Skips the save when nothing was changed or reprocessed.
                if (modifiedLmStacks > 0 || totalStationsUpdated > 0)
                {
                    await _projectService.SaveModifiedAsync();
                }
            }

            // Success is true even when no stacks needed changes; the message tells the two cases
            // apart.
            return new SyncResult(true, modifiedLmStacks, totalStationsUpdated, modifiedLmStacks == 0
                ? "No LM stacks required syncing"
                : "Sync complete");
        }

        /// <summary>
        /// Delete (zero) selected gate indices across the entire project by setting InUseFlag to 0.
        /// Works for both LM and HM channels. Optionally saves and/or reprocesses all affected lines.
        /// </summary>
        public async Task<GateDeleteResult> DeleteGatesAsync(
            IEnumerable<int> lmGateIndices,
            IEnumerable<int> hmGateIndices,
            bool saveAfter = true,
            bool reprocessAllLines = true,
            Action<double, string>? progress = null)
        {
            // Both gate collections may be null; each is turned into a set, which also removes
            // duplicate indices.
            if (!_projectService.IsDataLoaded)
                return new GateDeleteResult(false, 0, 0, 0, "Project data not loaded");

            var lmSet = new HashSet<int>(lmGateIndices ?? Enumerable.Empty<int>());
            var hmSet = new HashSet<int>(hmGateIndices ?? Enumerable.Empty<int>());
            // With no index given for either channel there is nothing to clear, so the method
            // returns before touching any data.
            if (lmSet.Count == 0 && hmSet.Count == 0)
                return new GateDeleteResult(false, 0, 0, 0, "No gate indices provided");

            int lmEdits = 0;
            int hmEdits = 0;
            var modifiedLines = new HashSet<int>();
            int stationLmEdits = 0;
            int stationHmEdits = 0;

            // Operate only on stacks that actually contain targeted gates
            var candidates = _projectService.RawStackData
                .Where(r => r.InUseFlag != null && r.InUseFlag.Length > 0 &&
                            ((r.Channel == "LM" && lmSet.Count > 0) || (r.Channel == "HM" && hmSet.Count > 0)))
                .ToList();

            int totalCandidates = candidates.Count;
            int processed = 0;

            foreach (var raw in candidates)
            {
                bool rawChanged = false;

                if (raw.Channel == "LM" && lmSet.Count > 0)
                {
                    foreach (var gate in lmSet)
                    {
                        // Negative or out-of-range indices are skipped without error. Any nonzero
                        // flag becomes 0, and already-zero flags are not counted, so running the
                        // same deletion again gives zero edits.
                        if (gate >= 0 && gate < raw.InUseFlag.Length && raw.InUseFlag[gate] != 0)
                        {
                            raw.InUseFlag[gate] = 0;
                            rawChanged = true;
                            lmEdits++;
                        }
                    }
                }
                else if (raw.Channel == "HM" && hmSet.Count > 0)
                {
                    foreach (var gate in hmSet)
                    {
                        if (gate >= 0 && gate < raw.InUseFlag.Length && raw.InUseFlag[gate] != 0)
                        {
                            raw.InUseFlag[gate] = 0;
                            rawChanged = true;
                            hmEdits++;
                        }
                    }
                }

                // Only stacks that actually changed are marked, and only their lines are passed to
                // the station mirror and to reprocessing.
                if (rawChanged)
                {
                    _projectService.MarkRawAsModified(raw.RawDataId);
                    modifiedLines.Add(raw.LineNumber);
                }

                processed++;
                // Reports every 50th candidate and the last one, with the running count of
                // affected lines.
                if (processed % 50 == 0 || processed == totalCandidates)
                {
                    var pct = totalCandidates > 0 ? (double)processed / totalCandidates : 1.0;
                    progress?.Invoke(pct, $"Gate deletions pass {processed}/{totalCandidates} raws (lines affected: {modifiedLines.Count})");
                }
            }

            // Mirror the same deletions to station stacks (so reprocess/SVD inherits deleted gates without needing a full rebuild)
            if (modifiedLines.Any())
            {
                // Station stacks are updated only for lines where a raw stack changed. A line
                // whose raws were already cleared keeps its station flags as they are.
                foreach (var line in modifiedLines)
                {
                    // Snapshot to avoid “Collection was modified...” during iteration
                    var stations = _projectService.GetStationStackData(line).ToList();

                    // One station holds both LM and HM flag arrays, so both sets are applied to
                    // the same object.
                    foreach (var st in stations)
                    {
                        bool changed = false;

                        // LM station stacks
                        if (lmSet.Count > 0 && st.LM_InUseFlags != null && st.LM_InUseFlags.Length > 0)
                        {
                            foreach (var gate in lmSet)
                            {
                                // Uses the same bounds and nonzero test as the raw pass, so
                                // station edit counts include only real changes.
                                if (gate >= 0 && gate < st.LM_InUseFlags.Length && st.LM_InUseFlags[gate] != 0)
                                {
                                    st.LM_InUseFlags[gate] = 0;
                                    changed = true;
                                    stationLmEdits++;
                                }
                            }
                        }

                        // HM station stacks
                        if (hmSet.Count > 0 && st.HM_InUseFlags != null && st.HM_InUseFlags.Length > 0)
                        {
                            foreach (var gate in hmSet)
                            {
                                if (gate >= 0 && gate < st.HM_InUseFlags.Length && st.HM_InUseFlags[gate] != 0)
                                {
                                    st.HM_InUseFlags[gate] = 0;
                                    changed = true;
                                    stationHmEdits++;
                                }
                            }
                        }

                        if (changed)
                        {
                            // Marks the line once for each station that changed; the batch mark
                            // below covers the same lines again.
                            _projectService.MarkLineAsModified(line);
                        }
                    }
                }
            }

            if (modifiedLines.Any())
            {
                _projectService.MarkLinesAsModified(modifiedLines);
            }

            int stationUpdates = 0;
            if (reprocessAllLines && modifiedLines.Any())
            {
                var ordered = modifiedLines.OrderBy(x => x).ToArray();
                int done = 0;
                foreach (var line in ordered)
                {
                    // Both channels are reprocessed because either channel's flags may have
                    // changed.
                    var (ok, stations, err) = Processing.ReprocessLineAuto(line, _projectService, ChannelToProcess.Both);
                    if (!ok)
                    {
                        // On failure, the flag counts returned cover raw edits only,
                        // stationUpdates covers the lines already reprocessed, and nothing is
                        // saved.
                        return new GateDeleteResult(false, lmEdits, hmEdits, stationUpdates, $"Reprocess failed for line {line}: {err}");
                    }
                    stationUpdates += stations;
                    done++;
                    progress?.Invoke(1.0, $"Reprocessed {done}/{ordered.Length} modified lines");
                }
            }

            // Station-only changes also trigger the save.
            if (saveAfter && (lmEdits + hmEdits + stationLmEdits + stationHmEdits) > 0)
            {
                await _projectService.SaveModifiedAsync();
            }

            // The reported flag edits add raw and station changes together per channel;
            // StationsUpdated is the total from reprocessing.
            return new GateDeleteResult(true, lmEdits + stationLmEdits, hmEdits + stationHmEdits, stationUpdates, "Gate deletion complete (raw + station flags updated)");
        }

        /// <summary>
        /// Enable (restore) selected gate indices across the entire project by setting InUseFlag to 1.
        /// Works for both LM and HM channels. Optionally saves and/or reprocesses all affected lines.
        /// </summary>
        public async Task<GateEnableResult> EnableGatesAsync(
            IEnumerable<int> lmGateIndices,
            IEnumerable<int> hmGateIndices,
            bool saveAfter = true,
            bool reprocessAllLines = true,
            Action<double, string>? progress = null)
        {
            if (!_projectService.IsDataLoaded)
                return new GateEnableResult(false, 0, 0, 0, "Project data not loaded");

            // Input handling matches the deletion method: null becomes empty, and duplicates
            // collapse.
            var lmSet = new HashSet<int>(lmGateIndices ?? Enumerable.Empty<int>());
            var hmSet = new HashSet<int>(hmGateIndices ?? Enumerable.Empty<int>());
            if (lmSet.Count == 0 && hmSet.Count == 0)
                return new GateEnableResult(false, 0, 0, 0, "No gate indices provided");

            int lmEdits = 0;
            int hmEdits = 0;
            var modifiedLines = new HashSet<int>();
            int stationLmEdits = 0;
            int stationHmEdits = 0;

            // Uses the same candidate rule as deletion: a non-empty flag array and a selected
            // channel with an exact name match.
            var candidates = _projectService.RawStackData
                .Where(r => r.InUseFlag != null && r.InUseFlag.Length > 0 &&
                            ((r.Channel == "LM" && lmSet.Count > 0) || (r.Channel == "HM" && hmSet.Count > 0)))
                .ToList();

            int totalCandidates = candidates.Count;
            int processed = 0;

            foreach (var raw in candidates)
            {
                bool rawChanged = false;

                if (raw.Channel == "LM" && lmSet.Count > 0)
                {
                    foreach (var gate in lmSet)
                    {
                        // Only flags equal to 0 are set to 1. Other nonzero values, such as 2, are
                        // left alone and not counted.
                        if (gate >= 0 && gate < raw.InUseFlag.Length && raw.InUseFlag[gate] == 0)
                        {
                            raw.InUseFlag[gate] = 1;
                            rawChanged = true;
                            lmEdits++;
                        }
                    }
                }
                else if (raw.Channel == "HM" && hmSet.Count > 0)
                {
                    foreach (var gate in hmSet)
                    {
                        if (gate >= 0 && gate < raw.InUseFlag.Length && raw.InUseFlag[gate] == 0)
                        {
                            raw.InUseFlag[gate] = 1;
                            rawChanged = true;
                            hmEdits++;
                        }
                    }
                }

                // Marks changed raw stacks and records their lines for the station mirror and for
                // reprocessing.
                if (rawChanged)
                {
                    _projectService.MarkRawAsModified(raw.RawDataId);
                    modifiedLines.Add(raw.LineNumber);
                }

                processed++;
                // Reports every 50th candidate and the last one.
                if (processed % 50 == 0 || processed == totalCandidates)
                {
                    var pct = totalCandidates > 0 ? (double)processed / totalCandidates : 1.0;
                    progress?.Invoke(pct, $"Gate enables pass {processed}/{totalCandidates} raws (lines affected: {modifiedLines.Count})");
                }
            }

            // Mirror the same enables to station stacks
            if (modifiedLines.Any())
            {
                // Station flags are restored only on lines where a raw stack was restored.
                foreach (var line in modifiedLines)
                {
                    // Copies the station list before the loop, as in the deletion pass.
                    var stations = _projectService.GetStationStackData(line).ToList();

                    foreach (var st in stations)
                    {
                        bool changed = false;

                        if (lmSet.Count > 0 && st.LM_InUseFlags != null && st.LM_InUseFlags.Length > 0)
                        {
                            foreach (var gate in lmSet)
                            {
                                // Mirrors the raw rule on station LM flags: only zero flags within
                                // range change.
                                if (gate >= 0 && gate < st.LM_InUseFlags.Length && st.LM_InUseFlags[gate] == 0)
                                {
                                    st.LM_InUseFlags[gate] = 1;
                                    changed = true;
                                    stationLmEdits++;
                                }
                            }
                        }

                        if (hmSet.Count > 0 && st.HM_InUseFlags != null && st.HM_InUseFlags.Length > 0)
                        {
                            foreach (var gate in hmSet)
                            {
                                // The same rule for station HM flags.
                                if (gate >= 0 && gate < st.HM_InUseFlags.Length && st.HM_InUseFlags[gate] == 0)
                                {
                                    st.HM_InUseFlags[gate] = 1;
                                    changed = true;
                                    stationHmEdits++;
                                }
                            }
                        }

                        if (changed)
                        {
                            // Marks the line for each changed station before the batch mark below.
                            _projectService.MarkLineAsModified(line);
                        }
                    }
                }
            }

            if (modifiedLines.Any())
            {
                _projectService.MarkLinesAsModified(modifiedLines);
            }

            int stationUpdates = 0;
            // Reprocessing runs only when asked and only for lines whose raw stacks changed.
            if (reprocessAllLines && modifiedLines.Any())
            {
                var ordered = modifiedLines.OrderBy(x => x).ToArray();
                int done = 0;
                foreach (var line in ordered)
                {
                    // Both channels are reprocessed, in ascending line order.
                    var (ok, stations, err) = Processing.ReprocessLineAuto(line, _projectService, ChannelToProcess.Both);
                    if (!ok)
                    {
                        // The first failure returns at once with raw-only counts and skips the
                        // save.
                        return new GateEnableResult(false, lmEdits, hmEdits, stationUpdates, $"Reprocess failed for line {line}: {err}");
                    }
                    stationUpdates += stations;
                    done++;
                    progress?.Invoke(1.0, $"Reprocessed {done}/{ordered.Length} modified lines");
                }
            }

            // Saves when any raw or station flag changed.
            if (saveAfter && (lmEdits + hmEdits + stationLmEdits + stationHmEdits) > 0)
            {
                await _projectService.SaveModifiedAsync();
            }

            // Flag counts combine raw and station edits per channel.
            return new GateEnableResult(true, lmEdits + stationLmEdits, hmEdits + stationHmEdits, stationUpdates, "Gate enable complete (raw + station flags updated)");
        }

        /// <summary>
        /// Flip voltage sign (+ <-> -) for selected lines and channel(s),
        /// updating both raw data and station data.
        /// </summary>
        public async Task<FlipSignBatchResult> FlipSignAsync(
            IEnumerable<int> lineNumbers,
            bool flipLm,
            bool flipHm,
            bool saveAfter = true,
            Action<double, string>? progress = null)
        {
            if (!_projectService.IsDataLoaded)
                return new FlipSignBatchResult(false, 0, 0, 0, 0, 0, 0, 0, 0, "Project data not loaded");

            // Duplicate line numbers collapse; null or empty input is rejected below before any
            // data is touched.
            var lineSet = new HashSet<int>(lineNumbers ?? Enumerable.Empty<int>());
            if (lineSet.Count == 0)
                return new FlipSignBatchResult(false, 0, 0, 0, 0, 0, 0, 0, 0, "No line numbers selected");

            // At least one channel must be selected, or there is nothing to negate.
            if (!flipLm && !flipHm)
                return new FlipSignBatchResult(false, 0, 0, 0, 0, 0, 0, 0, 0, "Select at least one channel");

            int rawLmFlips = 0;
            int rawHmFlips = 0;
            int stationLmFlips = 0;
            int stationHmFlips = 0;

            int rawLmStacks = 0;
            int rawHmStacks = 0;
            int stationLmStacks = 0;
            int stationHmStacks = 0;

            var modifiedLines = new HashSet<int>();

            // Channel names are compared case-insensitively here, unlike the gate methods.
            var selectedRaws = _projectService.RawStackData
                .Where(r => lineSet.Contains(r.LineNumber) &&
                            ((flipLm && r.Channel.Equals("LM", StringComparison.OrdinalIgnoreCase)) ||
                             (flipHm && r.Channel.Equals("HM", StringComparison.OrdinalIgnoreCase))))
                .ToList();

            // Station stacks are grouped per line and ordered by line number; each group counts as
            // one unit of progress work.
            var selectedStationLines = _projectService.StationStackData
                .Where(s => lineSet.Contains(s.LineNumber))
                .GroupBy(s => s.LineNumber)
                .OrderBy(g => g.Key)
                .ToList();

            // Raw stacks and station line groups share one counter. For example, 250 raws and 4
            // lines give 254; the raw pass reports at 100 and 200, and the station pass reports at
            // 254.
            int totalWork = selectedRaws.Count + selectedStationLines.Count;
            int processedLines = 0;

            foreach (var raw in selectedRaws)
            {
                // Raw stacks with a null or empty voltage array are skipped and not marked
                // modified, but they still advance progress.
                if (raw.VoltageValues != null && raw.VoltageValues.Length != 0)
                {
                    for (int i = 0; i < raw.VoltageValues.Length; i++)
                    {
                        // Negates each sample in place.
                        raw.VoltageValues[i] = -raw.VoltageValues[i];
                    }

                    // The counts record both the number of stacks and the number of values
                    // negated.
                    if (raw.Channel.Equals("LM", StringComparison.OrdinalIgnoreCase))
                    {
                        rawLmFlips += raw.VoltageValues.Length;
                        rawLmStacks++;
                    }
                    else if (raw.Channel.Equals("HM", StringComparison.OrdinalIgnoreCase))
                    {
                        rawHmFlips += raw.VoltageValues.Length;
                        rawHmStacks++;
                    }

                    _projectService.MarkRawAsModified(raw.RawDataId);
                    modifiedLines.Add(raw.LineNumber);
                }

                processedLines++;
                if (processedLines % 100 == 0 || processedLines == totalWork)
                {
                    var pct = totalWork > 0 ? (double)processedLines / totalWork : 1.0;
                    progress?.Invoke(pct, $"Flipping raw data {processedLines}/{totalWork}");
                }
            }

            // Station stacks on the selected lines are processed whatever their raw stacks
            // contained.
            foreach (var lineGroup in selectedStationLines)
            {
                foreach (var station in lineGroup)
                {
                    bool lineChanged = false;

                    // Only a null array is skipped. An empty array still counts as a flipped stack
                    // and marks the line, while adding 0 to the flip count.
                    if (flipLm && station.LM_VoltageValues != null)
                    {
                        for (int i = 0; i < station.LM_VoltageValues.Length; i++)
                        {
                            station.LM_VoltageValues[i] = -station.LM_VoltageValues[i];
                        }

                        stationLmFlips += station.LM_VoltageValues.Length;
                        stationLmStacks++;
                        lineChanged = true;
                    }

                    // The HM array on the same station is negated independently when HM is
                    // selected.
                    if (flipHm && station.HM_VoltageValues != null)
                    {
                        for (int i = 0; i < station.HM_VoltageValues.Length; i++)
                        {
                            station.HM_VoltageValues[i] = -station.HM_VoltageValues[i];
                        }

                        stationHmFlips += station.HM_VoltageValues.Length;
                        stationHmStacks++;
                        lineChanged = true;
                    }

                    if (lineChanged)
                    {
                        modifiedLines.Add(station.LineNumber);
                        // Station changes mark the line, but no raw stack is marked modified for
                        // them.
                        _projectService.MarkLineAsModified(station.LineNumber);
                    }
                }

                processedLines++;
                // The station pass reports every 25th unit and the last one, on the shared
                // counter.
                if (processedLines % 25 == 0 || processedLines == totalWork)
                {
                    var pct = totalWork > 0 ? (double)processedLines / totalWork : 1.0;
                    progress?.Invoke(pct, $"Flipping station data {processedLines}/{totalWork}");
                }
            }

            if (modifiedLines.Any())
            {
                _projectService.MarkLinesAsModified(modifiedLines);
            }

            // Stations with only empty arrays mark lines as modified, but they do not trigger a
            // save because their flip count is zero.
            if (saveAfter && (rawLmFlips + rawHmFlips + stationLmFlips + stationHmFlips) > 0)
            {
                await _projectService.SaveModifiedAsync();
            }

            // No reprocessing happens here; the result only reports stack and value counts for
            // each source and channel.
            return new FlipSignBatchResult(
                true,
                rawLmStacks,
                rawHmStacks,
                stationLmStacks,
                stationHmStacks,
                rawLmFlips,
                rawHmFlips,
                stationLmFlips,
                stationHmFlips,
                modifiedLines.Count == 0
                    ? "No matching data found for selected lines/channels"
                    : "Sign flip complete");
        }

        /// <summary>
        /// Nearest-by-time only within maxSeconds.
        /// </summary>
        private static RawStackData? FindNearestByTime(List<RawStackData> list, DateTime target, double maxSeconds = 5)
        {
            // A null or empty list gives null, which the caller treats as no match.
            if (list == null || list.Count == 0) return null;
            RawStackData? best = null;
            double bestDelta = double.MaxValue;
            foreach (var s in list)
            {
                // Compares absolute time distance, so an LM stack before or after the target can
                // be chosen.
                double dt = Math.Abs((s.Timestamp - target).TotalSeconds);
                // The buffer check is inclusive and the closeness test is strict, so on a tie the
                // first stack in list order is kept. For example, with a target at 10.0 s and LM
                // stacks at 9.7 s and 10.3 s in sorted order, the 9.7 s stack wins.
                if (dt <= maxSeconds && dt < bestDelta)
                {
                    bestDelta = dt;
                    best = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Result of the LM sync: how many LM stacks were zeroed and the stations-updated total
        /// from reprocessing.
        /// </summary>
        public record SyncResult(bool Success, int ModifiedLmStacks, int StationsUpdated, string Message);
        /// <summary>
        /// Result of gate deletion; on success, the flag edit counts include raw and station
        /// changes.
        /// </summary>
        public record GateDeleteResult(bool Success, int LmFlagEdits, int HmFlagEdits, int StationsUpdated, string Message);
        /// <summary>
        /// Result of gate enabling, with the same count rules as deletion.
        /// </summary>
        public record GateEnableResult(bool Success, int LmFlagEdits, int HmFlagEdits, int StationsUpdated, string Message);
        /// <summary>
        /// Result of the sign flip: counts of stacks and counts of negated values, split by raw or
        /// station and by channel.
        /// </summary>
        public record FlipSignBatchResult(
            bool Success,
            int RawLmStacks,
            int RawHmStacks,
            int StationLmStacks,
            int StationHmStacks,
            int RawLmGateFlips,
            int RawHmGateFlips,
            int StationLmGateFlips,
            int StationHmGateFlips,
            string Message);
    }
}
