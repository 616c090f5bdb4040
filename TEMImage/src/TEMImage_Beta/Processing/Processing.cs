/*
 * Filters, converts and reprocesses transient electromagnetic decay data, and rebuilds the
 * per-station stacked rows of a survey line. The mask filters return one bool per gate. The first
 * gate that fails a test, and every later gate, become false. dBdt2Rhoa maps decay values to
 * apparent resistivity, and LogThkMod builds geometric layer thicknesses that sum to a depth.
 * ReprocessLineAuto picks one of two flows from the instrument name. ReprocessStemLine averages
 * raw stacks per StationId and runs SmoothnessFilter_stationstack. ReprocessLineTargetedStacks
 * regroups raw stacks with TrapezProcessing and restacks only the stations near modified raw
 * stacks. Both flows rewrite that line's rows in temProjectService.StationStackData and then call
 * MarkLineAsModified. CalculateDataBounds scans every station, trims voltage outliers with a
 * median-absolute-deviation test, and passes the extremes to dBdt2Rhoa.
 */
using TEMImager;
using TEMImager.Services;
using STBReaderNET.STB;

namespace TEMImage_Beta.Processing
{
    /// <summary>
    /// Holds no fields, so its static methods share state only through the TEMProjectService
    /// instance passed to them. The two nested classes at the end are plain property bags.
    /// </summary>
    public class Processing
    {
        /// <summary>
        /// Applies a smoothness filter to raw stack data based on gradient analysis
        /// </summary>
        /// <param name="dbdt">Temporal derivative values</param>
        /// <param name="time">Time values</param>
        /// <param name="threshold">Threshold for filtering</param>
        /// <param name="nSkipEval">Number of gates to skip at beginning</param>
        /// <param name="nBackStep">Number of gates to step back before filtering</param>
        /// <param name="filterStartTime">Start time of filtering window (seconds)</param>
        /// <param name="filterEndTime">End time of filtering window (seconds)</param>
        /// <param name="useTimeWindow">Whether to use time window for filtering</param>
        /// <param name="reprocess">Reprocess flag</param>
        /// <returns>Boolean array where true = keep gate, false = filter out</returns>
        public static bool[] SmoothnessFilter_rawstack(double[] dbdt, double[] time, double threshold,
            int nSkipEval = 0, int nBackStep = 0, double filterStartTime = 2e-5, double filterEndTime = 7e-5,
            bool useTimeWindow = true, bool reprocess = false)
        {
            // Skip gates at beginning if requested
            if (nSkipEval < 0)
            {
                nSkipEval = 0; // Ensure we do not skip gates with negative values
            }

            // Calculate log-log derivatives (equivalent to dlog(abs(dbdt))/dlog(time))
            var logDbdt = dbdt.Select(d => Math.Log10(Math.Abs(d))).ToArray();
            // A zero in dbdt or time becomes negative infinity here. The differences below then
            // carry infinities or NaN, and a NaN slope change never exceeds the threshold, so it
            // cannot start a cut.
            var logTime = time.Select(t => Math.Log10(Math.Abs(t))).ToArray();

            // Initialize boolean mask - all gates start as "keep"
            var mask = Enumerable.Repeat(true, dbdt.Length).ToArray();

            // Calculate numerical derivatives (actual derivative computation)
            var timeDiff = logTime.Skip(1).Zip(logTime, (a, b) => a - b).ToArray();   // Δlog(time)
            // Both diff arrays have one entry fewer than the input; entry j is the step from gate
            // j to gate j+1.
            var dbdtDiff = logDbdt.Skip(1).Zip(logDbdt, (a, b) => a - b).ToArray();   // Δlog(|dbdt|)
            // Each entry j is the log-log slope between gates j and j+1. For example, times 1e-5
            // and 2e-5 with dbdt 1e-3 and 1.25e-4 give -0.903 / 0.301 = -3.0, the slope of a t^-3
            // decay. Two equal times make the divisor zero and the slope infinite or NaN.
            var logLogDerivative = dbdtDiff.Zip(timeDiff, (a, b) => a / b).ToArray(); // Δlog(|dbdt|) / Δlog(time)

            // Calculate second derivative to detect slope changes
            var slopeChange = logLogDerivative.Skip(1).Zip(logLogDerivative, (a, b) => Math.Abs(a - b)).ToArray();

            // Calculate indices for quick post-slope-change filtering
            int filterStartIdx = -1, filterEndIdx = -1;
            // Use time-based window (user-specified)
            for (int i = 0; i < time.Length; i++)
            {
                // Records the first gate whose time reaches filterStartTime; the -1 check stops
                // later gates from moving it.
                if (filterStartIdx == -1 && time[i] >= filterStartTime)
                    filterStartIdx = i;
                // Updated on every match, so it ends on the highest index whose time is still at
                // or below filterEndTime.
                if (time[i] <= filterEndTime)
                    filterEndIdx = i;
            }

            // Early exit if no valid range for processing
            if (filterStartIdx == -1 || filterEndIdx == -1 || filterStartIdx >= filterEndIdx)
                return mask;

            // Detect excessive slope changes and filter subsequent gates
            bool hasExcessiveSlopeChanges = false;
            // Starting gate of the cut: the first offending gate moved back by nBackStep and
            // clamped at zero.
            int firstSlopeChangeIdx = -1;
            // Highest offending gate plus one. Later steps of this method do not read it.
            int lastSlopeChangeIdx = -1;

            // slopeChange has length n - 2, so each iteration compares two consecutive slopes
            // spanning three gates.
            for (int i = 0; i < slopeChange.Length; i++)
            {
                // slopeChange[i] compares slope i (gates i to i+1) with slope i+1 (gates i+1 to
                // i+2), so it is charged to gate i + 2, the last gate involved. For example, i = 0
                // is charged to gate 2.
                int gateIdx = i + 2; // Adjust for array offsets (slopeChange starts at index 2)

                // Only look for slope changes within our processing range
                if (gateIdx >= filterStartIdx && gateIdx <= filterEndIdx)
                {
                    // The test is strictly greater than, so a change exactly equal to threshold is
                    // kept.
                    if (slopeChange[i] > threshold)
                    {
                        // Only the first offending gate inside the window sets the cut. Later ones
                        // cannot move it, because everything after the cut is dropped anyway.
                        if (!hasExcessiveSlopeChanges)
                        {
                            hasExcessiveSlopeChanges = true;
                            // With an offence at gate 5 and nBackStep 2, the cut starts at gate 3.
                            // A negative nBackStep moves the cut later, and a start past the array
                            // end leaves the mask untouched.
                            firstSlopeChangeIdx = gateIdx - nBackStep; // Apply back step when storing

                            // Ensure firstSlopeChangeIdx doesn't go below 0
                            if (firstSlopeChangeIdx < 0)
                                firstSlopeChangeIdx = 0;
                        }
                        // Track the last slope change found in our range
                        lastSlopeChangeIdx = Math.Max(lastSlopeChangeIdx, gateIdx + 1);
                    }
                }
            }

            // Filter all gates from the first (adjusted) slope change in our range
            if (hasExcessiveSlopeChanges && firstSlopeChangeIdx >= 0)
            {
                // Guards the loop when dbdt and time differ in length; mask is sized from dbdt.
                int arrayLength = Math.Min(mask.Length, time.Length);
                // Truncates the decay: every gate from the cut to the end is rejected, whatever
                // its own slope.
                for (int i = firstSlopeChangeIdx; i < arrayLength; i++)
                {
                    mask[i] = false;
                }

                // Rule 2: If only one gate remains after filtering, remove it too
                int remainingGates = mask.Count(m => m);
                // Covers the case where the cut lands at gate 0 or 1. For example, a cut at gate 1
                // leaves only gate 0, and that gate is also cleared, so the whole mask becomes
                // false.
                if (remainingGates <= 1)
                {
                    // Clear all remaining gates - if only 1 gate remains, remove it
                    for (int i = 0; i < mask.Length; i++)
                    {
                        if (mask[i])
                        {
                            mask[i] = false;
                        }
                    }
                }
            }

            // Returned length equals dbdt.Length; true keeps a gate and false rejects it.
            return mask;
        }


        // is used temporarily to seperate stacks at the survey stations
        public static bool[] SmoothnessFilter_stationstack(double[] dbdt, double[] time, double threshold,
            int nSkipEval = 0, int nBackStep = 0, double filterStartTime = 2e-5, double filterEndTime = 7e-5,
            bool useTimeWindow = true, bool reprocess = false)
        {
            // Skip gates at beginning if requested
            if (nSkipEval < 0)
            {
                // The code below repeats the steps of SmoothnessFilter_rawstack line for line.
                // ReprocessStemLine calls this variant.
                nSkipEval = 0; // Ensure we do not skip gates with negative values
            }

            // Calculate log-log derivatives (equivalent to dlog(abs(dbdt))/dlog(time))
            var logDbdt = dbdt.Select(d => Math.Log10(Math.Abs(d))).ToArray();
            // Same zero handling as in the raw-stack variant: a zero input gives negative
            // infinity, and any NaN that follows never triggers a cut.
            var logTime = time.Select(t => Math.Log10(Math.Abs(t))).ToArray();

            // Initialize boolean mask - all gates start as "keep"
            var mask = Enumerable.Repeat(true, dbdt.Length).ToArray();


            // Calculate numerical derivatives (actual derivative computation)
            var timeDiff = logTime.Skip(1).Zip(logTime, (a, b) => a - b).ToArray();   // Δlog(time)
            var dbdtDiff = logDbdt.Skip(1).Zip(logDbdt, (a, b) => a - b).ToArray();   // Δlog(|dbdt|)
            // Slope between gates j and j+1 in log-log space; equal neighbouring times give an
            // infinite or NaN slope.
            var logLogDerivative = dbdtDiff.Zip(timeDiff, (a, b) => a / b).ToArray(); // Δlog(|dbdt|) / Δlog(time)

            // Calculate second derivative to detect slope changes
            var slopeChange = logLogDerivative.Skip(1).Zip(logLogDerivative, (a, b) => Math.Abs(a - b)).ToArray();

            // Calculate indices for quick post-slope-change filtering
            int filterStartIdx = -1, filterEndIdx = -1;
            // Use time-based window (user-specified)
            for (int i = 0; i < time.Length; i++)
            {
                // First gate at or after filterStartTime. With ReprocessStemLine's LM window, 1e-5
                // to 1e-4, this is the first LM gate centre at 10 microseconds or later.
                if (filterStartIdx == -1 && time[i] >= filterStartTime)
                    filterStartIdx = i;
                // Last index whose time is at or below filterEndTime. An HM end of 10.0 seconds
                // normally admits every gate.
                if (time[i] <= filterEndTime)
                    filterEndIdx = i;
            }

            // Early exit if no valid range for processing
            if (filterStartIdx == -1 || filterEndIdx == -1 || filterStartIdx >= filterEndIdx)
                return mask;

            // Detect excessive slope changes and filter subsequent gates
            bool hasExcessiveSlopeChanges = false;
            int firstSlopeChangeIdx = -1;
            int lastSlopeChangeIdx = -1;

            for (int i = 0; i < slopeChange.Length; i++)
            {
                // The offset of 2 maps comparison i onto gate i + 2, the last of the three gates
                // whose two slopes are compared.
                int gateIdx = i + 2; // Adjust for array offsets (slopeChange starts at index 2)

                // Only look for slope changes within our processing range
                if (gateIdx >= filterStartIdx && gateIdx <= filterEndIdx)
                {
                    if (slopeChange[i] > threshold)
                    {
                        if (!hasExcessiveSlopeChanges)
                        {
                            hasExcessiveSlopeChanges = true;
                            // The cut starts at the first offending gate minus nBackStep and is
                            // clamped at zero. ReprocessStemLine passes 0, so the cut begins at
                            // the offending gate itself.
                            firstSlopeChangeIdx = gateIdx - nBackStep; // Apply back step when storing

                            // Ensure firstSlopeChangeIdx doesn't go below 0
                            if (firstSlopeChangeIdx < 0)
                                firstSlopeChangeIdx = 0;
                        }
                        // Track the last slope change found in our range
                        lastSlopeChangeIdx = Math.Max(lastSlopeChangeIdx, gateIdx + 1);
                    }
                }
            }

            // Filter all gates from the first (adjusted) slope change in our range
            if (hasExcessiveSlopeChanges && firstSlopeChangeIdx >= 0)
            {
                // mask has dbdt's length; taking the minimum keeps indexing inside both arrays.
                int arrayLength = Math.Min(mask.Length, time.Length);
                for (int i = firstSlopeChangeIdx; i < arrayLength; i++)
                {
                    mask[i] = false;
                }

                // Rule 2: If only one gate remains after filtering, remove it too
                int remainingGates = mask.Count(m => m);
                // If at most one gate survives the cut, that gate is cleared too, so a station
                // never keeps a single-gate decay from this filter.
                if (remainingGates <= 1)
                {
                    // Clear all remaining gates - if only 1 gate remains, remove it
                    for (int i = 0; i < mask.Length; i++)
                    {
                        if (mask[i])
                        {
                            mask[i] = false;
                        }
                    }
                }
            }

            // ReprocessStemLine converts this mask to 1 and 0 flags, and a station is only kept if
            // some flag is 1.
            return mask;
        }




        /// <summary>
        /// Rejects the first gate whose std exceeds stdMax, together with every gate after it. For
        /// example, std [0.01, 0.02, 0.2, 0.01] with stdMax 0.1 gives [true, true, false, false];
        /// the last gate is dropped even though its own std is low.
        /// </summary>
        public static bool[] StdFilter(double[] std, double stdMax)
        {
            // Default keeps every gate, which is the result when no std value exceeds stdMax or
            // when std is empty.
            var mask = Enumerable.Repeat(true, std.Length).ToArray();


            // Collects, in ascending order, the indices whose std is strictly above stdMax. A NaN
            // std compares false and so never appears here.
            var validIndices = std.Select((s, i) => new { s, i })
                .Where(x => x.s > stdMax)
                .Select(x => x.i)
                .ToArray();


            // No gate over the limit means the all-true mask is returned.
            if (validIndices.Length == 0)
                return mask;

                // Only the lowest offending index matters, since everything after it is cleared.
                int firstValidIndex = validIndices[0];


            // Clears from the first offending gate to the end.
            for (int i = firstValidIndex; i < mask.Length; i++)
            {
                mask[i] = false;
            }

            return mask;
        }

        /// <summary>
        /// Rejects the first gate whose magnitude falls below dbdtMin, together with all later
        /// gates. For example, dbdt [1e-6, 5e-8, 2e-6] with dbdtMin 1e-7 gives [true, false,
        /// false]. Sign is ignored through Math.Abs.
        /// </summary>
        public static bool[] dBdtLevelFilter(double[] dbdt, double dbdtMin)
        {
            // Mask length follows dbdt, so an empty input returns an empty mask.
            var mask = Enumerable.Repeat(true, dbdt.Length).ToArray();

            // Indices whose absolute value is strictly below dbdtMin, in ascending order. A NaN
            // value compares false and is not collected.
            var validIndices = dbdt.Select((d, i) => new { d, i })
                .Where(x => Math.Abs(x.d) < dbdtMin)
                .Select(x => x.i)
                .ToArray();

            // Every gate at or above the level keeps the mask all true.
            if (validIndices.Length == 0)
                return mask;

                // The earliest weak gate fixes where truncation starts.
                int firstValidIndex = validIndices[0];


            // Later gates are dropped even if they rise back above dbdtMin.
            for (int i = firstValidIndex; i < mask.Length; i++)
            {
                mask[i] = false;
            }

            // true means the gate passed the level test.
            return mask;
        }




        /// <summary>
        /// Compute Euclidean distance (meters) between two WGS84 coordinates using project's UTM converter.
        /// </summary>
        public static double TwoPointDistance(double lat1, double lon1, double lat2, double lon2)
        {
            // UTM approach
            var conv = new LatLngUTMConverter("WGS 84");
            // Each point is projected separately with the WGS 84 ellipsoid named in the converter
            // constructor.
            var u1 = conv.convertLatLngToUtm(lat1, lon1);
            // Second point, projected with the same converter instance.
            var u2 = conv.convertLatLngToUtm(lat2, lon2);
            // Plain planar Pythagorean distance between the two projected points, in the
            // converter's Easting and Northing units.
            return Math.Sqrt(Math.Pow(u2.Easting - u1.Easting, 2) + Math.Pow(u2.Northing - u1.Northing, 2));
        }

        /// <summary>
        /// Returns nLayer - 1 thicknesses that grow by a constant ratio, are rounded to two
        /// decimals, and sum to maxDepth. For example, nLayer 3, maxDepth 100 and firstLayer 10
        /// solve 10 * (1 + s) = 100, so s = 9 and the result is [10, 90].
        /// </summary>
        public static List<double> LogThkMod(int nLayer, double maxDepth, double firstLayer = 0.5)
        {
            // k is the number of thicknesses produced; nLayer 1 or less makes k zero or negative,
            // and the guard below returns an empty list.
            int k = nLayer - 1;

            // Total thickness of k geometric layers with ratio s
            double SumFor(double s)
            {
                // At s = 1 the geometric formula becomes 0/0, so the limit firstLayer * k is used
                // instead. SumFor reads the captured firstLayer, so the adjustments made below
                // change its result.
                if (Math.Abs(s - 1.0) < 1e-12) return firstLayer * k;
                // s^k for the closed form of firstLayer * (1 + s + ... + s^(k-1)).
                double sk = Math.Pow(s, k);
                // For s > 1 this grows with s, which lets the bisection below search for the
                // ratio.
                return firstLayer * (sk - 1.0) / (s - 1.0);
            }

            // Non-positive layer count or depth gives an empty list rather than an exception.
            if (k <= 0 || maxDepth <= 0) return new List<double>();

            // Auto first layer if not provided
            if (firstLayer <= 0) firstLayer = Math.Max(0.001, maxDepth / (k * 100.0));

            // Feasibility
            double maxAllowedFirst = maxDepth / k;
            // If k equal layers of firstLayer already exceed maxDepth, no ratio of 1 or more fits.
            // The first layer is capped at maxDepth / k, which forces s = 1. For example, k = 10,
            // maxDepth 2 and firstLayer 0.5 become ten layers of 0.2.
            if (firstLayer > maxAllowedFirst) firstLayer = maxAllowedFirst;
            // Solve ratio s: firstLayer * (s^k - 1)/(s-1) = maxDepth
            double sLow = 1.0, sHigh = 1.0;
            // Expand upper bound until condition met (s grows when first layer small)
            for (int expand = 0; expand < 200 && SumFor(sHigh) < maxDepth; expand++)
                sHigh *= 1.2;

            // Bisection
            for (int i = 0; i < 100; i++)
            {
                // Bisection over the bracket [sLow, sHigh]. SumFor(sLow) stays below maxDepth and
                // SumFor(sHigh) stays at or above it.
                double mid = 0.5 * (sLow + sHigh);
                // Sum of k layers at the trial ratio.
                double val = SumFor(mid);
                // Because the sum increases with s, moving the matching bound keeps the root
                // inside the bracket.
                if (val >= maxDepth) sHigh = mid; else sLow = mid;
                // Stops early once the sum is within a relative 1e-10 of maxDepth, or within an
                // absolute 1e-10 when maxDepth is below 1.
                if (Math.Abs(val - maxDepth) <= 1e-10 * Math.Max(1.0, maxDepth)) break;
            }
            // The upper bound is taken, so the raw sum is at or slightly above maxDepth. The
            // scaling step below removes that excess.
            double s = sHigh;

            // Build geometric thicknesses
            var thickness = new List<double>(k);
            // Running total used to rescale the unrounded thicknesses exactly onto maxDepth.
            double total = 0.0;
            // Layer i has thickness firstLayer * s^i, starting from the (possibly capped) first
            // layer.
            for (int i = 0; i < k; i++)
            {
                // For s = 9 and firstLayer 10 this yields 10, then 90.
                double t = firstLayer * Math.Pow(s, i);
                // Thicknesses are kept in top-down order.
                thickness.Add(t);
                // Accumulates the sum before rounding.
                total += t;
            }
            // Scale to exactly max depth
            double scale = maxDepth / total;
            // Scaling makes the exact sum maxDepth, and each value is then rounded to two
            // decimals, halves away from zero.
            for (int i = 0; i < k; i++) thickness[i] = Math.Round(thickness[i] * scale, 2, MidpointRounding.AwayFromZero);

            // Adjust last layer to enforce exact sum (rounding)
            double diff = Math.Round(maxDepth - thickness.Sum(), 2, MidpointRounding.AwayFromZero);
            // The rounding residual goes into the deepest layer. For example, three layers
            // rounding to 33.33 for maxDepth 100 leave 0.01, so the last becomes 33.34.
            thickness[k - 1] = Math.Round(thickness[k - 1] + diff, 2, MidpointRounding.AwayFromZero);

            // Re-check monotonic (should be) else adjust
            for (int i = 1; i < k; i++)
            {
                // Raises any layer thinner than the one above it to that layer's thickness, which
                // can push the sum above maxDepth.
                if (thickness[i] < thickness[i - 1]) thickness[i] = thickness[i - 1];
            }
            // Recomputes the residual after the monotonic pass; it is negative whenever a layer
            // was raised.
            diff = Math.Round(maxDepth - thickness.Sum(), 2, MidpointRounding.AwayFromZero);
            // The residual again goes entirely into the last layer, so the rounded sum matches
            // maxDepth.
            thickness[k - 1] = Math.Round(thickness[k - 1] + diff, 2, MidpointRounding.AwayFromZero);

            // List length is k; the caller receives thicknesses only, not depths.
            return thickness;
        }

        /// <summary>
        /// Converts STEM decay data to apparent resistivity.
        /// </summary>
        /// <param name="dbdt">Time derivative of magnetic field (V/m²)</param>
        /// <param name="t">Time values (seconds)</param>
        /// <param name="A">Receiver coil area (m²), default = 1.0</param>
        /// <param name="I">Transmitter current (A), default = 1.0</param>
        /// <returns>
        /// rhoa: Apparent resistivity values (Ω·m)
        /// tmed: Median resistivity value
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when input arrays are null</exception>
        /// <exception cref="ArgumentException">Thrown when array lengths don't match or contain invalid values</exception>
        public static (double[] rhoa, double tmed) dBdt2Rhoa(double[] dbdt, double[] t, double A = 1.0, double I = 1.0)
        {
            // Input validation
            if (dbdt == null)
                throw new ArgumentNullException(nameof(dbdt));
            // Checks run in this order, so a null t is reported before any length mismatch.
            if (t == null)
                throw new ArgumentNullException(nameof(t));
            // Arrays must pair one time with each decay value.
            if (dbdt.Length != t.Length)
                throw new ArgumentException("'dbdt' and 't' must have the same number of elements.");
            // Empty input is rejected instead of returning an empty result with an undefined
            // median.
            if (dbdt.Length == 0)
                throw new ArgumentException("Input arrays must not be empty.");
            if (A <= 0)
                throw new ArgumentOutOfRangeException(nameof(A), "Area (A) must be positive.");
            // Same rule for the transmitter current.
            if (I <= 0)
                throw new ArgumentOutOfRangeException(nameof(I), "Current (I) must be positive.");

            // Apply formula elementwise
            var rhoa = new double[dbdt.Length];
            // Computes one resistivity per gate; the first invalid gate throws and no partial
            // array is returned.
            for (int i = 0; i < dbdt.Length; i++)
            {
                // Only the magnitude is used below, so decays of either sign give the same
                // resistivity.
                double deriv = dbdt[i];
                // Time is in seconds and must be strictly positive for the power term.
                double tVal = t[i];

                // A zero decay value would give an infinite first factor, so it throws and names
                // the gate index.
                if (deriv == 0.0)
                    throw new DivideByZeroException($"dbdt[{i}] is zero — cannot divide by zero.");
                // Zero or negative time throws, with the parameter name set to the offending
                // index.
                if (tVal <= 0.0)
                    throw new ArgumentOutOfRangeException($"t[{i}]", "Time values must be greater than zero.");

                // rho = (1/pi) * (A*I / (20*|dbdt|))^(2/3) * (mu0 / t)^(5/3), with mu0 =
                // 4*pi*1e-7. rho scales as |dbdt|^(-2/3) and t^(-5/3). For example, doubling
                // |dbdt| multiplies rho by about 0.63, and with A = I = 1, |dbdt| = 0.05 and t =
                // mu0 both power terms equal 1, giving 1/pi.
                rhoa[i] = (1.0 / Math.PI)
                        * Math.Pow((A * I) / (20.0 * Math.Abs(deriv)), 2.0 / 3.0)
                        * Math.Pow((4.0 * Math.PI * 1e-7) / tVal, 5.0 / 3.0);
            }

            // Calculate median (tmed)
            double tmed = Extensions.Median(rhoa);

            // The tuple pairs the per-gate array with the single central value computed from it.
            return (rhoa, tmed);
        }




        /// <summary>
        /// Reprocesses an entire line using STEM logic (simple average + SD/sqrt(N)).
        /// Mirrors ProcessRawDataBtn/ProcessSingleLine flow for STEM-specific behavior.
        /// </summary>
        public static (bool ok, int updated, string message) ReprocessStemLine(int lineNumber, TEMProjectService temProjectService)
        {
            // The outer catch turns any exception into (false, 0, message), so callers never see
            // an exception from this method.
            try
            {
                // Returns a failure tuple rather than throwing when no project is supplied.
                if (temProjectService == null)
                    return (false, 0, "TEMProjectService is null");

                // Project-level specs supply the gate centre times the smoothness filter needs.
                var specs = temProjectService.GetRxTxSpecs()?.RxTxSpecs;
                // Without specs the line cannot be reprocessed, so it stops before touching any
                // stored rows.
                if (specs == null)
                    return (false, 0, "RxTx specifications not found");

                // Get all raw data for the line
                var raw = temProjectService.RawStackData
                    .Where(r => r.LineNumber == lineNumber && r.VoltageValues != null && r.VoltageValues.Length > 0)
                    .ToList();

                // Raw stacks without voltage values were excluded above; a line with none leaves
                // its existing station rows untouched.
                if (!raw.Any())
                    return (false, 0, $"No raw stacks for line {lineNumber}");

                // Form stations by StationId (assumed strong grouping per workflow)
                var grouped = raw.GroupBy(r => r.StationId).ToList();
                if (!grouped.Any())
                    return (false, 0, $"No station groups formed for line {lineNumber}");

                // Preserve existing rows where possible
                var existingStations = temProjectService.GetStationStackData(lineNumber).OrderBy(s => s.Timestamp).ToList();
                // Collects only the stations that keep at least one usable gate; these fully
                // replace the line's rows.
                var newRows = new List<StationStackData>();

                // One station per distinct StationId among the raw stacks.
                foreach (var g in grouped)
                {
                    // Stacks sorted by time; the median timestamp below depends on this order.
                    var datastacks = g.OrderBy(r => r.Timestamp).ToList();

                    // LM
                    var lmList = datastacks.Where(r => r.Channel == "LM" && r.VoltageValues != null).ToList();
                    // Channel names are compared exactly; a different case such as "hm" joins
                    // neither list.
                    var hmList = datastacks.Where(r => r.Channel == "HM" && r.VoltageValues != null).ToList();

                    // Empty arrays are what the row receives when a channel has no stacks or
                    // inconsistent gate counts.
                    double[] lmMean = Array.Empty<double>();
                    double[] lmStd = Array.Empty<double>();
                    // Empty flags also make the row fail the keep test at the end of the loop for
                    // this channel.
                    int[] lmFlags = Array.Empty<int>();
                    if (lmList.Any())
                    {
                        // All LM stacks must have the same gate count as the first one; otherwise
                        // LM stays empty for this station.
                        int gates = lmList.First().VoltageValues.Length;
                        if (lmList.All(r => r.VoltageValues.Length == gates))
                        {
                            var vectors = lmList.Select(r => r.VoltageValues).ToList();
                            // Plain arithmetic mean per gate across the station's LM stacks.
                            lmMean = MeanPerGate(vectors);
                            // Relative uncertainty per gate, combined with the 3% floor inside the
                            // helper.
                            lmStd = ComputeRelativeStdArray(vectors, lmMean);

                            // Apply smoothness filter if time available
                            if (specs.LM_GateCentreTime != null && specs.LM_GateCentreTime.Length == lmMean.Length)
                            {
                                // A failing filter is swallowed, leaving lmFlags empty, so the LM
                                // channel then counts as having no kept gates.
                                try
                                {
                                    // LM uses a 1e-5 to 1e-4 s window and a slope-change threshold
                                    // of 2.0. The bool mask is turned into ints, with 1 for a kept
                                    // gate and 0 for a rejected one.
                                    lmFlags = Processing.SmoothnessFilter_stationstack(
                                        dbdt: lmMean,
                                        time: specs.LM_GateCentreTime,
                                        threshold: 2.0,
                                        nSkipEval: 2,
                                        nBackStep: 0,
                                        filterStartTime: 1e-5,
                                        filterEndTime: 1e-4,
                                        useTimeWindow: true
                                    ).Select(b => b ? 1 : 0).ToArray();
                                }
                                catch { }
                            }
                        }
                    }

                    // HM
                    double[] hmMean = Array.Empty<double>();
                    // HM arrays start empty for the same reasons as LM.
                    double[] hmStd = Array.Empty<double>();
                    // Stays empty if the HM filter cannot run.
                    int[] hmFlags = Array.Empty<int>();
                    // Mirrors the LM branch with HM stacks and HM gate centre times.
                    if (hmList.Any())
                    {
                        // All HM stacks must match the first stack's gate count.
                        int gates = hmList.First().VoltageValues.Length;
                        // A station mixing HM gate counts keeps empty HM arrays.
                        if (hmList.All(r => r.VoltageValues.Length == gates))
                        {
                            var vectors = hmList.Select(r => r.VoltageValues).ToList();
                            // Per-gate mean across the HM stacks.
                            hmMean = MeanPerGate(vectors);
                            // Relative standard error per gate for HM.
                            hmStd = ComputeRelativeStdArray(vectors, hmMean);

                            // The filter runs only when the spec's HM time array has exactly one
                            // time per averaged gate.
                            if (specs.HM_GateCentreTime != null && specs.HM_GateCentreTime.Length == hmMean.Length)
                            {
                                // As with LM, a filter exception leaves HM flags empty.
                                try
                                {
                                    // HM uses a window from 7e-5 s to 10 s, which in practice
                                    // bounds only the start.
                                    hmFlags = Processing.SmoothnessFilter_stationstack(
                                        dbdt: hmMean,
                                        time: specs.HM_GateCentreTime,
                                        threshold: 2.0,
                                        nSkipEval: 2,
                                        nBackStep: 0,
                                        filterStartTime: 7e-5,
                                        filterEndTime: 10.0,
                                        useTimeWindow: true
                                    ).Select(b => b ? 1 : 0).ToArray();
                                }
                                catch { }
                            }
                        }
                    }

                    // Carry over position data if available
                    double lat = 0.0, lon = 0.0, elev = 0.0;
                    // Any exception while reading positions is swallowed, and lat, lon and elev
                    // stay at zero.
                    try
                    {
                        // Stacks of this station with a non-zero latitude and longitude, ordered
                        // by time; zero is treated as missing.
                        var sorted = raw.Where(r => r.StationId == g.Key && r.Latitude.HasValue && r.Longitude.HasValue && r.Latitude != 0.0 && r.Longitude != 0.0).OrderBy(r => r.Timestamp).ToList();
                        // With no usable fix the coordinates stay 0.0, and the UTM fallback below
                        // is tried.
                        if (sorted.Count > 0)
                        {
                            // Takes the element at Count / 2, the time-median fix; with 4 fixes
                            // that is index 2.
                            var last = sorted[sorted.Count / 2];
                            // Latitude of that median fix; the row falls back to the matched row's
                            // value only when this stays 0.0.
                            lat = last.Latitude ?? 0.0;
                            // Longitude taken from the same median fix, so the two coordinates
                            // stay paired.
                            lon = last.Longitude ?? 0.0;
                        }
                        // Averages every non-zero elevation of the station, independent of which
                        // fix was chosen for latitude and longitude.
                        var elevations = raw.Where(r => r.StationId == g.Key && r.Elevation.HasValue && r.Elevation != 0.0).Select(r => r.Elevation!.Value).ToList();
                        // elev stays 0.0 when no stack reports an elevation, and the row then uses
                        // the matched station's value.
                        if (elevations.Count > 0) elev = elevations.Average();
                    }
                    catch { }

                    // utmZ stays null unless a conversion succeeds or a raw stack has a non-zero
                    // UtmZ.
                    double utmX = 0.0, utmY = 0.0; double? utmZ = null;
                    // A zero latitude or longitude skips conversion and leads to the raw UTM
                    // fallback.
                    if (lat != 0.0 && lon != 0.0)
                    {
                        try
                        {
                            // Same WGS 84 conversion as TwoPointDistance.
                            var lu = new TEMImager.LatLngUTMConverter("WGS 84");
                            var utm = lu.convertLatLngToUtm(lat, lon);
                            // utmZ takes the averaged elevation even when that is 0.0.
                            utmX = utm.Easting; utmY = utm.Northing; utmZ = elev;
                        }
                        catch { }
                    }
                    // Used when no lat/lon fix existed or conversion failed.
                    if (utmX == 0.0 && utmY == 0.0)
                    {
                        // Averages the non-zero UtmX values of this station's raw stacks.
                        var xs = raw.Where(r => r.StationId == g.Key).Select(r => r.UtmX).Where(v => v != 0).ToList();
                        // Same averaging for UtmY; each axis falls back independently.
                        var ys = raw.Where(r => r.StationId == g.Key).Select(r => r.UtmY).Where(v => v != 0).ToList();
                        // Stays 0.0 if no stack has an easting, and the row then takes the matched
                        // station's value.
                        if (xs.Count > 0) utmX = xs.Average();
                        // Northing average; stays 0.0 if every raw stack lacks one.
                        if (ys.Count > 0) utmY = ys.Average();
                        // Non-zero UtmZ values of the station's raw stacks, averaged into utmZ
                        // below.
                        var zs = raw.Where(r => r.StationId == g.Key).Select(r => r.UtmZ).Where(v => v != 0).ToList();
                        // Overrides utmZ only in this fallback path.
                        if (zs.Count > 0) utmZ = zs.Average();
                    }

                    // Timestamp: median of all datastacks
                    var stamps = datastacks.Select(r => r.Timestamp).OrderBy(t => t).ToArray();
                    // Element at Length / 2, the upper middle for an even count. For example, with
                    // 4 stamps it is index 2. The UtcNow branch applies only to an empty array.
                    DateTime medianTs = stamps.Length == 0 ? DateTime.UtcNow : stamps[stamps.Length / 2];

                    // Matches by StationId, so IDs and survey geometry survive when the same
                    // station is rebuilt.
                    var match = existingStations.FirstOrDefault(s => s.StationId == g.Key);
                    // Any position left at 0.0 or null falls back to the matched row. The
                    // AveragedDataId stays 0 when there is no match and is assigned below.
                    var newStation = new StationStackData
                    {
                        AveragedDataId = match?.AveragedDataId ?? 0,
                        StationId = g.Key,
                        LineNumber = lineNumber,
                        Latitude = lat == 0.0 ? match?.Latitude : lat,
                        Longitude = lon == 0.0 ? match?.Longitude : lon,
                        Elevation = elev == 0.0 ? match?.Elevation : elev,
                        UtmX = utmX == 0.0 ? match?.UtmX ?? 0.0 : utmX,
                        UtmY = utmY == 0.0 ? match?.UtmY ?? 0.0 : utmY,
                        UtmZ = utmZ ?? match?.UtmZ,
                        Timestamp = medianTs,
                        LM_VoltageValues = lmMean,
                        HM_VoltageValues = hmMean,
                        LM_VoltageValues_STD = lmStd,
                        HM_VoltageValues_STD = hmStd,
                        LM_InUseFlags = lmFlags,
                        HM_InUseFlags = hmFlags,
                        ProfileDistance = match?.ProfileDistance ?? 0.0,
                        TotalSurveyDistance = match?.TotalSurveyDistance ?? (match?.ProfileDistance ?? 0.0),
                        WaterDepth = match?.WaterDepth,
                        RxTxDistance = match?.RxTxDistance ?? 0.0,
                        RxCoilHeight = match?.RxCoilHeight ?? 0.0,
                        TxCoilHeight = match?.TxCoilHeight ?? 0.0
                    };

                    // A station is kept only if some channel has a flag of 1. Stations whose
                    // filters failed or whose times did not match have empty flags and are
                    // dropped.
                    if ((lmMean.Length > 0 && lmFlags.Any(f => f == 1)) || (hmMean.Length > 0 && hmFlags.Any(f => f == 1)))
                        newRows.Add(newStation);
                }

                // Replace
                if (newRows.Any())
                {
                    // New IDs continue after the largest AveragedDataId across all lines, not just
                    // this one.
                    long nextIdStem = temProjectService.StationStackData.Any() ? temProjectService.StationStackData.Max(s => s.AveragedDataId) + 1 : 1;
                    // Only rows without a carried-over ID receive a fresh one, in group order.
                    foreach (var s in newRows) if (s.AveragedDataId == 0) s.AveragedDataId = nextIdStem++;

                    // Every existing row of the line is removed, including stations absent from
                    // newRows; ToList avoids modifying the collection while enumerating it.
                    foreach (var st in temProjectService.StationStackData.Where(s => s.LineNumber == lineNumber).ToList())
                        temProjectService.StationStackData.Remove(st);

                    // Rows are re-added in timestamp order.
                    foreach (var st in newRows.OrderBy(s => s.Timestamp))
                        temProjectService.StationStackData.Add(st);

                    // Flags the line after its rows have been rewritten.
                    temProjectService.MarkLineAsModified(lineNumber);
                    // updated counts stations written, not stations changed.
                    return (true, newRows.Count, $"STEM reprocess complete line {lineNumber}: {newRows.Count} stations rebuilt");
                }
                else
                {
                    // With no station passing, the line is left with no station rows at all.
                    foreach (var st in temProjectService.StationStackData.Where(s => s.LineNumber == lineNumber).ToList())
                        temProjectService.StationStackData.Remove(st);
                    // The line is still marked modified because its rows were removed.
                    temProjectService.MarkLineAsModified(lineNumber);
                    // Reports success with zero rows.
                    return (true, 0, $"STEM reprocess removed all stations for line {lineNumber}");
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported in the message; rows removed before the exception stay
                // removed.
                return (false, 0, $"Error STEM reprocessing line {lineNumber}: {ex.Message}");
            }
        }

        // --- Helpers for STEM ---
        private static double[] MeanPerGate(List<double[]> arrays)
        {
            // Returns an empty array when there are no stacks, so callers get no gates rather than
            // an exception.
            if (arrays == null || arrays.Count == 0) return Array.Empty<double>();
            // Gate count comes from the first stack.
            int nG = arrays[0].Length;
            // Any stack of a different length makes the whole result empty.
            if (arrays.Any(a => a.Length != nG)) return Array.Empty<double>();
            // Accumulator, one slot per gate.
            var mean = new double[nG];
            foreach (var a in arrays)
                for (int i = 0; i < nG; i++) mean[i] += a[i];
            // For example, stacks [1, 3] and [3, 5] give [2, 4].
            for (int i = 0; i < nG; i++) mean[i] /= arrays.Count;
            // Length equals the common gate count.
            return mean;
        }

        /// <summary>
        /// Per gate, combines the relative standard error of the mean with a fixed 3% term in
        /// quadrature. When there is too little data, 0.03 is returned instead.
        /// </summary>
        private static double[] ComputeRelativeStdArray(List<double[]> perStackValues, double[] mean)
        {
            // Missing stacks or mean give an empty result.
            if (perStackValues == null || perStackValues.Count == 0 || mean == null || mean.Length == 0)
                return Array.Empty<double>();

            // Gate count is taken from mean, and each stack must match it.
            int nG = mean.Length;
            // Ragged input makes the result empty rather than partially filled.
            if (perStackValues.Any(a => a.Length != nG))
                return Array.Empty<double>();

            // Output is a relative value with no unit, not an absolute standard deviation.
            var relativeStd = new double[nG];
            // Total stack count, used only to size the per-gate list.
            int n = perStackValues.Count;

            // Each gate is handled on its own.
            for (int gi = 0; gi < nG; gi++)
            {
                // Holds only the finite, non-zero values of this gate.
                var gateVals = new List<double>(n);
                for (int si = 0; si < n; si++)
                {
                    // Value of stack si at gate gi.
                    double v = perStackValues[si][gi];
                    // Zero and non-finite samples are left out here, while mean, supplied by the
                    // caller, can still include them.
                    if (!double.IsFinite(v) || v == 0.0) continue;
                    // Kept samples feed the variance below.
                    gateVals.Add(v);
                }

                // A gate with no usable samples gets the 3% default.
                if (gateVals.Count == 0)
                {
                    // Default of 0.03, the same value as the quadrature floor.
                    relativeStd[gi] = 3e-2;
                    continue;
                }

                // Deviations are measured from the supplied mean.
                double m = mean[gi];
                // A single sample gives no spread, so it falls through to the default.
                if (gateVals.Count > 1)
                {
                    // Sum of squared deviations from m.
                    double variance = 0.0;
                    foreach (var v in gateVals)
                    {
                        // Deviation of this sample from the supplied mean.
                        double d = v - m;
                        // Squared deviation added to the running sum.
                        variance += d * d;
                    }
                    // Population form, dividing by the sample count rather than count minus one.
                    double std = Math.Sqrt(variance / gateVals.Count);
                    // Standard error of the mean.
                    double se = std / Math.Sqrt(gateVals.Count);
                    // Avoids dividing by a mean that is zero or nearly so.
                    if (Math.Abs(m) > 1e-20)
                    {
                        // Standard error relative to the mean's magnitude.
                        double rel = se / Math.Abs(m);
                        // For example, samples 1.0 and 1.2 with mean 1.1 give std 0.1 and se
                        // 0.0707. That is rel 0.0643, and with the 0.03 floor the result is about
                        // 0.0709.
                        relativeStd[gi] = Math.Sqrt(rel * rel + 0.03 * 0.03);
                    }
                    else
                    {
                        // A mean too close to zero gets the default.
                        relativeStd[gi] = 3e-2;
                    }
                }
                else
                {
                    // Used when only one sample survived.
                    relativeStd[gi] = 3e-2;
                }
            }

            // Length equals mean.Length.
            return relativeStd;
        }

        /// <summary>
        /// Unified reprocess dispatcher: detects STEM vs Trapez from specs and runs appropriate flow.
        /// </summary>
        /// <param name="lineNumber">Line number to reprocess</param>
        /// <param name="temProjectService">Project service with data</param>
        /// <returns>(ok, updated, message)</returns>
        public static (bool ok, int updated, string message) ReprocessLineAuto(int lineNumber, TEMProjectService temProjectService, ChannelToProcess channelToProcess = ChannelToProcess.Both)
        {
            // Exceptions from either branch become a failure tuple here.
            try
            {
                // When specs are missing the instrument name is empty, and the non-STEM path runs.
                var specs = temProjectService.GetRxTxSpecs()?.RxTxSpecs;
                // Default empty name keeps the comparison below from meeting null.
                var instrument = specs?.InstrumentType ?? "";
                // Case-insensitive match on the listed instrument names.
                bool isStem = instrument.Equals("sTEMp", StringComparison.OrdinalIgnoreCase) ||
                              instrument.Equals("STEM", StringComparison.OrdinalIgnoreCase) ||
                              instrument.Equals("sTEM", StringComparison.OrdinalIgnoreCase);

                // The STEM path rebuilds both channels whatever channelToProcess holds.
                if (isStem)
                {
                    // STEM currently reprocesses all channels; channel filtering not applicable
                    return ReprocessStemLine(lineNumber, temProjectService);
                }
                else
                {
                    // Use the new targeted reprocess so gate-level edits are respected
                    // Pass channelToProcess: HM-only, LM-only, or Both
                    return ReprocessLineTargetedStacks(lineNumber, temProjectService, channelToProcess: channelToProcess);
                }
            }
            catch (Exception ex)
            {
                // Reports the failure instead of throwing.
                return (false, 0, $"Error auto reprocessing line {lineNumber}: {ex.Message}");
            }
        }

        // Targeted reprocess - rebuilds only stations influenced by modified raw stacks
        public static (bool ok, int updated, string message) ReprocessLineTargetedStacks(int lineNumber, TEMProjectService temProjectService,
            IEnumerable<long>? explicitRawIds = null,
            double? influenceRadiusMeters = null,
            ChannelToProcess channelToProcess = ChannelToProcess.Both)
        {
            // Declared outside the try block because the local function
            // FindExistingStationByDistance reads it after the assignment inside the try.
            List<StationStackData> existingStations = new List<StationStackData>();
            try
            {
                // A null project returns a failure tuple before anything else is read.
                if (temProjectService == null)
                    return (false, 0, "TEMProjectService is null");

                // Specs are passed to the stacking call and supply the coil heights.
                var specs = temProjectService.GetRxTxSpecs()?.RxTxSpecs;
                if (specs == null)
                    return (false, 0, "RxTx specifications not found");

                // Raw stacks of this line only; they are used for grouping and for looking up
                // survey distance.
                var allRaw = temProjectService.GetRawStackData(lineNumber).ToList();
                // No raw data leaves the stored rows unchanged.
                if (!allRaw.Any()) return (false, 0, $"No raw data for line {lineNumber}");

                // Determine modified raw IDs
                var modifiedIds = new HashSet<long>((explicitRawIds ?? temProjectService.GetModifiedRawIds(false)) ?? Array.Empty<long>());
                // Explicit IDs take precedence. An empty but non-null explicit list does not fall
                // back to the service's modified IDs and ends here.
                if (modifiedIds.Count == 0) return (false, 0, "No modified raw IDs available; nothing to reprocess");

                // Keeps only modified IDs that belong to this line.
                var modifiedRaw = allRaw.Where(r => modifiedIds.Contains(r.RawDataId)).ToList();
                // Edits on other lines give a failure tuple for this one.
                if (!modifiedRaw.Any()) return (false, 0, $"No modified raw items belong to line {lineNumber}");

                // Group all raw items into stations to compute station profile distances
                double gateWidth = TEMImager.UserSettings.Instance.StationInterval;
                // Groups all raw stacks of the line by profile position using the user's station
                // interval. Item2 is passed back unchanged to the stacking call.
                var groupingResult = TrapezProcessing.GroupRawForProgressiveGatePositioning(allRaw, gateWidth);
                // List of raw-stack groups; a group's list index + 1 becomes its station number.
                var groups = groupingResult.Item1;
                // Handed to StackStationFromRawWithProgressiveGatePositioning for each rebuilt
                // station.
                var progressiveGates = groupingResult.Item2;

                // Nothing to stack when grouping yields no groups.
                if (groups.Count == 0) return (false, 0, "No station groups formed");

                // Station profile distances per group index
                var stationDistances = groups.Select(g => g.Any() ? g.Average(x => x.ProfileDistance) : double.NaN).ToArray();

                // Determine influence radius: default to half of station interval
                double influenceMeters = influenceRadiusMeters ?? Math.Max(0.1, gateWidth * 0.5);

                // Find indices of stations influenced by modified raw items
                var indicesToUpdate = new HashSet<int>();
                // Marks every group whose mean profile distance lies within the influence radius
                // of a modified stack. For example, with StationInterval 10 the radius is 5, and
                // an edit at 23 m touches the station at 20 m but not the one at 30 m.
                foreach (var r in modifiedRaw)
                {
                    // Profile distance of the edited raw stack.
                    double p = r.ProfileDistance;
                    for (int i = 0; i < stationDistances.Length; i++)
                    {
                        // Empty groups carry NaN and are skipped.
                        if (double.IsNaN(stationDistances[i])) continue;
                        // Inclusive comparison; one edit can mark several neighbouring stations.
                        if (Math.Abs(stationDistances[i] - p) <= influenceMeters) indicesToUpdate.Add(i);
                    }
                }

                // Returns success with zero updates rather than a failure.
                if (indicesToUpdate.Count == 0) return (true, 0, "No station groups within influence radius of edits");

                // Existing station rows by profile distance for matching
                existingStations = temProjectService.GetStationStackData(lineNumber).OrderBy(s => s.ProfileDistance).ToList();

                // Counts stations rebuilt; also decides whether the collection is rewritten.
                int updatedCount = 0;
                // Pairs each rebuilt station with the existing row it replaces, or null for a new
                // row.
                var updates = new List<(StationStackData newStation, StationStackData? matchStation)>();
                // New IDs continue after the largest AveragedDataId across all lines.
                long nextStationId = temProjectService.StationStackData.Any() ? temProjectService.StationStackData.Max(s => s.AveragedDataId) + 1 : 1;

                // Ascending index order, so new IDs are assigned in profile order.
                foreach (var idx in indicesToUpdate.OrderBy(i => i))
                {
                    var group = groups[idx];
                    // Defensive skip for empty groups.
                    if (group == null || !group.Any()) continue;

                    // Same mean distance that selected this group, later used to match an existing
                    // row.
                    double targetDist = group.Average(x => x.ProfileDistance);

                    // Re-stack with progressive gate positioning
                    var stacked = TrapezProcessing.StackStationFromRawWithProgressiveGatePositioning(group, specs, idx + 1, targetDist, progressiveGates);
                    // A group that yields no stacked result is skipped without being counted.
                    if (stacked == null) continue;

                    // The stacked result's timestamp becomes the row's timestamp.
                    var medianTs = stacked.AverageTimestamp;
                    // TotalSurveyDistance comes from the raw stack closest in time to that
                    // timestamp.
                    double totalSurveyDist = allRaw
                        .OrderBy(r => Math.Abs((r.Timestamp - medianTs).TotalMilliseconds))
                        .FirstOrDefault()?.TotalSurveyDistance ?? 0.0;

                    var newStation = new StationStackData
                    {
                        LineNumber = lineNumber,
                        StationId = $"{lineNumber}_{(idx + 1).ToString("D5")}",
                        UtmX = stacked.UTMx,
                        UtmY = stacked.UTMy,
                        UtmZ = stacked.Elevation,
                        Latitude = stacked.Latitude,
                        Longitude = stacked.Longitude,
                        Elevation = stacked.Elevation,
                        AuxGpsLatitude = stacked.AuxGpsLatitude,
                        AuxGpsLongitude = stacked.AuxGpsLongitude,
                        AuxGpsElevation = stacked.AuxGpsElevation,
                        Timestamp = medianTs,
                        ProfileDistance = targetDist,
                        TotalSurveyDistance = totalSurveyDist,
                        WaterDepth = null,
                        RxTxDistance = stacked.rxtxdist,
                        RxTxDistanceBField = stacked.rxtxdistBField,
                        RxTxDistanceGPSBased = stacked.rxtxdistGPSBased,
                        RxCoilHeight = specs.RxCoilXYZPos[2],
                        TxCoilHeight = specs.TxLoopXYZPos[2]
                    };

                    // The nearest existing row within the same influence radius is treated as the
                    // same station.
                    var match = FindExistingStationByDistance(targetDist, influenceMeters);
                    if (match != null)
                    {
                        // Keeping the old StationId and AveragedDataId makes the rebuilt row take
                        // the old row's place.
                        newStation.StationId = match.StationId;
                        // Keeps the matched row's ID, so no new ID is consumed for it.
                        newStation.AveragedDataId = match.AveragedDataId;

                        // Channel-specific update: preserve unmodified channel data
                        if (channelToProcess == ChannelToProcess.LM)
                        {
                            // LM only: keep existing HM data from station
                            newStation.HM_VoltageValues = match.HM_VoltageValues;
                            // Carries over the HM uncertainty with the HM values.
                            newStation.HM_VoltageValues_STD = match.HM_VoltageValues_STD;
                            // Carries over the HM flags, so gate edits on the untouched channel
                            // survive.
                            newStation.HM_InUseFlags = match.HM_InUseFlags;
                        }
                        else if (channelToProcess == ChannelToProcess.HM)
                        {
                            // HM only: keep existing LM data from station
                            newStation.LM_VoltageValues = match.LM_VoltageValues;
                            // Carries over the LM uncertainty with the LM values.
                            newStation.LM_VoltageValues_STD = match.LM_VoltageValues_STD;
                            // Carries over the LM flags.
                            newStation.LM_InUseFlags = match.LM_InUseFlags;
                        }
                        // Both: will populate both channels from scratch below
                    }
                    else
                    {
                        // Unmatched stations get the next free ID.
                        newStation.AveragedDataId = nextStationId++;
                    }

                    // LM channel data - populate only if processing LM or Both
                    if (channelToProcess == ChannelToProcess.LM || channelToProcess == ChannelToProcess.Both)
                    {
                        // If the stacker produced no LM data, the LM fields keep whatever was
                        // copied above or their initial values.
                        if (stacked.LMChannelData != null)
                        {
                            // Stacked LM result for this station.
                            var lm = stacked.LMChannelData;
                            // Null arrays from the stacker become empty arrays.
                            newStation.LM_VoltageValues = lm.StackedTaperedData ?? Array.Empty<double>();
                            // Stacked standard deviation per LM gate.
                            newStation.LM_VoltageValues_STD = lm.StackedStandardDeviation ?? Array.Empty<double>();
                            // Stacker's filter flags become the row's LM in-use flags.
                            newStation.LM_InUseFlags = lm.FilterFlags ?? Array.Empty<int>();
                        }
                    }

                    // HM channel data - populate only if processing HM or Both
                    if (channelToProcess == ChannelToProcess.HM || channelToProcess == ChannelToProcess.Both)
                    {
                        // Same rule for HM: a null HMChannelData leaves the HM fields unchanged.
                        if (stacked.HMChannelData != null)
                        {
                            // Stacked HM result for this station.
                            var hm = stacked.HMChannelData;
                            // Null becomes an empty array.
                            newStation.HM_VoltageValues = hm.StackedTaperedData ?? Array.Empty<double>();
                            // Per-gate HM standard deviation.
                            newStation.HM_VoltageValues_STD = hm.StackedStandardDeviation ?? Array.Empty<double>();
                            // HM filter flags stored as in-use flags.
                            newStation.HM_InUseFlags = hm.FilterFlags ?? Array.Empty<int>();
                        }
                    }

                    // Updates are collected first and applied together after the loop.
                    updates.Add((newStation, match));
                    // Counts every station that reached this point, matched or new.
                    updatedCount++;
                }

                // Apply updates: replace or add StationStackData preserving ordering by ProfileDistance
                if (updatedCount > 0)
                {
                    // Works on a copy, so the project collection is changed only in the single
                    // write step.
                    var existing = existingStations.ToList();

                    // Applied in ascending group-index order.
                    foreach (var upd in updates)
                    {
                        // Rebuilt row to write.
                        var newST = upd.newStation;
                        // Existing row it replaces, or null.
                        var match = upd.matchStation;
                        // Matched rows replace in place; others are appended.
                        if (match != null)
                        {
                            // Finds the slot by AveragedDataId. If two rebuilt stations matched
                            // the same old row, both carry its ID, and the later one overwrites
                            // the earlier.
                            int idx = existing.FindIndex(x => x.AveragedDataId == match.AveragedDataId);
                            // Appends when the matched row is no longer in the copy.
                            if (idx >= 0) existing[idx] = newST; else existing.Add(newST);
                        }
                        else
                        {
                            // New station appended; sorting below puts it in profile order.
                            existing.Add(newST);
                        }
                    }

                    // Re-order by profile distance before writing to project collection
                    var reordered = existing.OrderBy(s => s.ProfileDistance).ToList();

                    // Write to the project collection on the UI thread when an application is running
                    Action replaceStations = () =>
                    {
                        // All rows of the line are removed and replaced by the merged list, so
                        // untouched stations are re-added unchanged.
                        foreach (var old in temProjectService.StationStackData.Where(s => s.LineNumber == lineNumber).ToList())
                            temProjectService.StationStackData.Remove(old);

                        // Rows are added in ascending profile distance.
                        foreach (var e in reordered) temProjectService.StationStackData.Add(e);
                    };

                    // A WPF application is present only when running inside the UI.
                    var app = System.Windows.Application.Current;
                    // Dispatcher.Invoke runs the replacement synchronously on the UI thread;
                    // without an application it runs inline.
                    if (app != null) app.Dispatcher.Invoke(replaceStations);
                    else replaceStations();

                    // Marked only when at least one station was written.
                    temProjectService.MarkLineAsModified(lineNumber);
                }

                // The message includes the channel setting used.
                return (true, updatedCount, updatedCount > 0 ? $"Updated {updatedCount} station(s) on line {lineNumber} (Channel: {channelToProcess})" : "No stations updated");
            }
            catch (Exception ex)
            {
                // Exceptions become a failure tuple; the write step changes the collection only
                // after all stacking succeeded.
                return (false, 0, $"Error targeted reprocessing line {lineNumber}: {ex.Message}");
            }

            // Local helpers
            StationStackData? FindExistingStationByDistance(double targetDist, double tol)
            {
                // bd holds the smallest distance seen so far.
                StationStackData? best = null; double bd = double.MaxValue;
                // Scans the rows loaded for this line, sorted by ProfileDistance.
                foreach (var e in existingStations)
                {
                    // Distance in profile coordinates between the existing row and the target.
                    double d = Math.Abs(e.ProfileDistance - targetDist);
                    // Strict less-than keeps the first of equal candidates, which in this sorted
                    // list is the one at the smaller profile distance.
                    if (d < bd) { bd = d; best = e; }
                }
                // The nearest row counts only if it is within tol; otherwise the station is
                // treated as new.
                return (best != null && bd <= tol) ? best : null;
            }
        }

        /// <summary>
        /// Calculate geophysical setting bounds from ALL data
        /// Ported from old Python implementation - scans all lines and stations to find min/max values
        /// </summary>
        /// <param name="temProjectService">Project service with data</param>
        /// <returns>DataBounds with calculated min/max values</returns>
        public static DataBounds CalculateDataBounds(TEMProjectService temProjectService)
        {
            // A null project yields a default DataBounds instead of an exception.
            if (temProjectService == null)
                return new DataBounds();

            // The checks after the scan treat double.MaxValue and double.MinValue in these fields
            // as values never set.
            var bounds = new DataBounds();

            // Collect voltage values for spike filtering
            var lmVoltages = new List<double>();
            // Absolute HM values, kept for the outlier filter.
            var hmVoltages = new List<double>();


            // Walks every survey line, not only the modified ones.
            var lines = temProjectService.SurveyLines.ToList();
            // A project without lines returns the bounds without any scan.
            if (!lines.Any())
                return bounds;

            // Iterate through ALL lines and ALL stations
            foreach (var line in lines)
            {
                // Station rows of the current line.
                var stations = temProjectService.GetStationStackData(line.LineNumber).ToList();

                // Each row updates time bounds from its specs and voltage bounds from its own
                // values.
                foreach (var station in stations)
                {
                    // Specs can differ per station, so each row's time bounds come from its own
                    // resolved specs.
                    var specs = ResolveRxTxSpecsForStation(station);

                    // Collect time values from specs
                    if (specs?.LM_GateCentreTime != null && specs.LM_GateCentreTime.Any())
                    {
                        // Earliest LM gate centre time seen over all stations.
                        bounds.LM_MinTime = Math.Min(bounds.LM_MinTime, specs.LM_GateCentreTime.Min());
                        // Latest LM gate centre time seen.
                        bounds.LM_MaxTime = Math.Max(bounds.LM_MaxTime, specs.LM_GateCentreTime.Max());
                    }

                    if (specs?.HM_GateCentreTime != null && specs.HM_GateCentreTime.Any())
                    {
                        // Earliest HM gate centre time.
                        bounds.HM_MinTime = Math.Min(bounds.HM_MinTime, specs.HM_GateCentreTime.Min());
                        // Latest HM gate centre time.
                        bounds.HM_MaxTime = Math.Max(bounds.HM_MaxTime, specs.HM_GateCentreTime.Max());
                    }

                    // Collect voltage values from LM data
                    if (station.LM_VoltageValues.Any() && station.LM_InUseFlags.Any())
                    {
                        // Check all values up to the shorter of data and flags
                        for (int i = 0; i < Math.Min(station.LM_VoltageValues.Length, station.LM_InUseFlags.Length); i++)
                        {
                            // The flags only limit how many gates are scanned; their values are
                            // not tested here.
                            double voltage = station.LM_VoltageValues[i];
                            // Zero and non-finite values are excluded from the bounds.
                            if (double.IsFinite(voltage) && voltage != 0)
                            {
                                // Bounds use magnitudes, so sign is ignored.
                                double absVoltage = Math.Abs(voltage);
                                // Raw minimum, later replaced by the outlier-filtered minimum.
                                bounds.LM_MinVoltage = Math.Min(bounds.LM_MinVoltage, absVoltage);
                                // Raw LM maximum, which is not passed through the outlier filter
                                // below.
                                bounds.LM_MaxVoltage = Math.Max(bounds.LM_MaxVoltage, absVoltage);

                                // Collect values for spike filtering
                                lmVoltages.Add(absVoltage);
                            }
                        }
                    }

                    // Collect voltage values from HM data
                    if (station.HM_VoltageValues.Any() && station.HM_InUseFlags.Any())
                    {
                        // Check all values up to the shorter of data and flags
                        for (int i = 0; i < Math.Min(station.HM_VoltageValues.Length, station.HM_InUseFlags.Length); i++)
                        {
                            // Same scan for HM, limited by the shorter of values and flags.
                            double voltage = station.HM_VoltageValues[i];
                            // Skips zero and non-finite values.
                            if (double.IsFinite(voltage) && voltage != 0)
                            {
                                // Absolute value, as for LM.
                                double absVoltage = Math.Abs(voltage);
                                // Raw HM minimum, replaced by the filtered value later.
                                bounds.HM_MinVoltage = Math.Min(bounds.HM_MinVoltage, absVoltage);
                                // Raw HM maximum, replaced by the filtered value later.
                                bounds.HM_MaxVoltage = Math.Max(bounds.HM_MaxVoltage, absVoltage);

                                // Collect values for spike filtering
                                hmVoltages.Add(absVoltage);
                            }
                        }
                    }
                }
            }

            // Handle initial values if no data found
            if (bounds.LM_MinTime == double.MaxValue) bounds.LM_MinTime = 0;
            // Resets unset time bounds to zero.
            if (bounds.LM_MaxTime == double.MinValue) bounds.LM_MaxTime = 0;
            // Resets the HM minimum time when no HM times were found.
            if (bounds.HM_MinTime == double.MaxValue) bounds.HM_MinTime = 0;
            // Resets the HM maximum time when no HM times were found.
            if (bounds.HM_MaxTime == double.MinValue) bounds.HM_MaxTime = 0;

            // Apply robust spike filtering to voltage bounds
            bounds.HM_MaxVoltage = ApplySpikeFilteredMax(hmVoltages, bounds.HM_MaxVoltage);

            // Lowest LM value that passes the robust z-test.
            bounds.LM_MinVoltage = ApplySpikeFilteredMin(lmVoltages, bounds.LM_MinVoltage);
            // Lowest HM value that passes the robust z-test.
            bounds.HM_MinVoltage = ApplySpikeFilteredMin(hmVoltages, bounds.HM_MinVoltage);

            // Calculate Rhoa bounds using Python algorithm: rho_bounds = dBdt2Rhoa([dbdt_bounds[1], dbdt_bounds[0]], t_bounds, 1, 1)
            // This uses max dbdt with min time, and min dbdt with max time to get resistivity bounds
            if (bounds.LM_MinVoltage < double.MaxValue && bounds.LM_MaxVoltage > double.MinValue &&
                bounds.LM_MinTime < double.MaxValue && bounds.LM_MaxTime > double.MinValue)
            {
                try
                {
                    // Pairs the maximum voltage with the minimum time. A zero time left by the
                    // reset above makes dBdt2Rhoa throw, and the catch below handles it.
                    var lmResult = Processing.dBdt2Rhoa(new double[] { bounds.LM_MaxVoltage }, new double[] { bounds.LM_MinTime }, 1, 1);
                    // Pairs the minimum voltage with the maximum time; a zero voltage bound would
                    // throw DivideByZeroException.
                    var lmResult2 = Processing.dBdt2Rhoa(new double[] { bounds.LM_MinVoltage }, new double[] { bounds.LM_MaxTime }, 1, 1);

                    // Overall bounds combining both results
                    bounds.Rhoa_MinValue = lmResult.rhoa[0];
                    // LM results set both resistivity bounds first.
                    bounds.Rhoa_MaxValue = lmResult2.rhoa[0];

                    // Apply HM channel data if available
                    if (bounds.HM_MinVoltage < double.MaxValue && bounds.HM_MaxVoltage > double.MinValue &&
                        bounds.HM_MinTime < double.MaxValue && bounds.HM_MaxTime > double.MinValue)
                    {
                        // HM results can only widen the range set by LM.
                        var hmResult = Processing.dBdt2Rhoa(new double[] { bounds.HM_MaxVoltage }, new double[] { bounds.HM_MinTime }, 1, 1);
                        // Same pairing for HM: minimum voltage with maximum time.
                        var hmResult2 = Processing.dBdt2Rhoa(new double[] { bounds.HM_MinVoltage }, new double[] { bounds.HM_MaxTime }, 1, 1);

                        // Keeps the lower of the LM and HM values.
                        bounds.Rhoa_MinValue = Math.Min(bounds.Rhoa_MinValue, hmResult.rhoa[0]);
                        // Keeps the higher of the LM and HM values.
                        bounds.Rhoa_MaxValue = Math.Max(bounds.Rhoa_MaxValue, hmResult2.rhoa[0]);
                    }
                }
                catch (Exception ex)
                {
                    // The error is only logged; resistivity bounds keep whatever values they held.
                    Console.WriteLine($"Error calculating Rhoa bounds: {ex.Message}");
                }
            }

            // Writes a summary of the computed bounds to the console.
            Console.WriteLine($"Data bounds calculated:");
            // E3 prints scientific notation with three decimals.
            Console.WriteLine($"LM Voltage: {bounds.LM_MinVoltage:E3} to {bounds.LM_MaxVoltage:E3}");
            // HM voltage range after filtering.
            Console.WriteLine($"HM Voltage: {bounds.HM_MinVoltage:E3} to {bounds.HM_MaxVoltage:E3}");
            // Time bounds in seconds.
            Console.WriteLine($"LM Time: {bounds.LM_MinTime:E3} to {bounds.LM_MaxTime:E3} seconds");
            // HM time bounds in seconds.
            Console.WriteLine($"HM Time: {bounds.HM_MinTime:E3} to {bounds.HM_MaxTime:E3} seconds");
            // Resistivity bounds, in ohm-metres.
            Console.WriteLine($"Rhoa: {bounds.Rhoa_MinValue:E3} to {bounds.Rhoa_MaxValue:E3} Ohm·m");

            // Returned even when some bounds kept their initial values.
            return bounds;

            // Local helpers
            RxTxSpecs? ResolveRxTxSpecsForStation(StationStackData station)
            {
                // Resolution order: the station's own specs ID, then the line's specs, then the
                // project default.
                RxTxSpecsInfo? info = null;
                if (station != null && station.RxTxSpecsId.HasValue)
                    info = temProjectService.GetRxTxSpecsById(station.RxTxSpecsId);
                if (info == null && station != null)
                    info = temProjectService.GetRxTxSpecs(station.LineNumber);
                if (info == null)
                    info = temProjectService.GetRxTxSpecs();
                // Null when no level provides specs; the caller then skips the time bounds for
                // that station.
                return info?.RxTxSpecs;
            }
        }

        /// <summary>
        /// Keeps currentMax when there are no samples or none survive filtering.
        /// </summary>
        private static double ApplySpikeFilteredMax(List<double> samples, double currentMax)
        {
            // An empty list leaves the raw maximum unchanged.
            if (samples == null || samples.Count == 0)
                return currentMax;

            // Cut-off for the modified z-score; values above 3.5 count as spikes.
            double threshold = 3.5;
            if (threshold <= 0)
                threshold = 3.5;

            // double.MinValue from the helper means no finite samples.
            double filteredMax = ComputeSpikeFilteredMax(samples, threshold);
            // Falls back to the raw maximum in that case.
            return filteredMax > double.MinValue ? filteredMax : currentMax;
        }

        /// <summary>
        /// Mirror of ApplySpikeFilteredMax for the lower bound.
        /// </summary>
        private static double ApplySpikeFilteredMin(List<double> samples, double currentMin)
        {
            // No samples leaves the raw minimum unchanged.
            if (samples == null || samples.Count == 0)
                return currentMin;

            // Same 3.5 cut-off as for the maximum.
            double threshold = 3.5;
            if (threshold <= 0)
                threshold = 3.5;

            // double.MaxValue from the helper means no finite samples.
            double filteredMin = ComputeSpikeFilteredMin(samples, threshold);
            // Falls back to the raw minimum in that case.
            return filteredMin < double.MaxValue ? filteredMin : currentMin;
        }

        /// <summary>
        /// Largest value whose modified z-score, 0.6745 * (x - median) / MAD, is within threshold.
        /// </summary>
        private static double ComputeSpikeFilteredMax(List<double> samples, double threshold)
        {
            // Non-finite values are dropped before median and MAD are computed.
            var finite = samples?.Where(double.IsFinite).ToList() ?? new List<double>();
            // MinValue marks the case with nothing to measure.
            if (finite.Count == 0)
                return double.MinValue;

            // Median of the finite samples.
            double median = ComputeMedianValue(finite);
            // MAD is the median of absolute deviations from that median.
            double mad = ComputeMedianValue(finite.Select(v => Math.Abs(v - median)).ToList());

            // A MAD of nearly zero would make the division blow up, so the plain maximum is used.
            if (mad < 1e-12)
                return finite.Max();

            // Starts below any real value.
            double result = double.MinValue;

            // Keeps the largest value that passes the z-test.
            foreach (double value in finite)
            {
                // For example, samples 1, 2, 3, 4, 100 have median 3 and MAD 1. 100 scores 65.4
                // and is excluded, 4 scores 0.67, so the result is 4.
                double robustZ = Math.Abs(0.6745 * (value - median) / mad);
                // Inclusive cut-off: a score exactly at threshold is kept.
                if (robustZ <= threshold)
                    result = Math.Max(result, value);
            }

            // If every value failed the test, the plain maximum is returned.
            return result > double.MinValue ? result : finite.Max();
        }

        /// <summary>
        /// Same robust z-test as ComputeSpikeFilteredMax, keeping the smallest value that passes.
        /// </summary>
        private static double ComputeSpikeFilteredMin(List<double> samples, double threshold)
        {
            // Only finite samples take part.
            var finite = samples?.Where(double.IsFinite).ToList() ?? new List<double>();
            // MaxValue marks the case with nothing to measure.
            if (finite.Count == 0)
                return double.MaxValue;

            // Median of the finite samples.
            double median = ComputeMedianValue(finite);
            // Median absolute deviation about that median.
            double mad = ComputeMedianValue(finite.Select(v => Math.Abs(v - median)).ToList());

            // Near-zero spread gives the plain minimum.
            if (mad < 1e-12)
                return finite.Min();

            // Starts above any real value.
            double result = double.MaxValue;

            // Keeps the smallest value that passes the z-test.
            foreach (double value in finite)
            {
                // For example, samples 1e-9, 5, 6, 7, 8 have median 6 and MAD 1. 1e-9 scores about
                // 4.05 and is excluded, so the result is 5.
                double robustZ = Math.Abs(0.6745 * (value - median) / mad);
                // Scores at or below threshold are kept.
                if (robustZ <= threshold)
                    result = Math.Min(result, value);
            }

            // Falls back to the plain minimum if nothing passed.
            return result < double.MaxValue ? result : finite.Min();
        }

        /// <summary>
        /// Returns 0 for null, empty or all non-finite input.
        /// </summary>
        private static double ComputeMedianValue(List<double> values)
        {
            // Null or empty input gives 0.
            if (values == null || values.Count == 0)
                return 0;

            // Sorts a filtered copy, so the caller's list order is untouched.
            var sorted = values.Where(double.IsFinite).OrderBy(v => v).ToList();
            // No finite values also gives 0.
            if (sorted.Count == 0)
                return 0;

            // Index of the middle element, or the upper middle for an even count.
            int mid = sorted.Count / 2;
            // An even count averages the two middle values; for example, [1, 2, 3, 4] gives 2.5.
            return sorted.Count % 2 == 0
                ? (sorted[mid - 1] + sorted[mid]) * 0.5
                : sorted[mid];
        }


        #region Structures
        /// <summary>
        /// Result of stacking one station's raw stacks; ReprocessLineTargetedStacks copies its
        /// positions, distances, timestamp and channel data into a StationStackData row.
        /// </summary>
        public class StackedStation
        {
            /// <summary>
            /// Integer station number, unlike the string StationId of the stored rows.
            /// </summary>
            public int StationId { get; set; }

            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public double AuxGpsLatitude { get; set; }
            public double AuxGpsLongitude { get; set; }
            public double AuxGpsElevation { get; set; }
            public double UTMx { get; set; }
            public double UTMy { get; set; }
            public double rxtxdist { get; set; }
            public double rxtxdistBField { get; set; }
            public double rxtxdistGPSBased { get; set; }
            /// <summary>
            /// Becomes the rebuilt row's timestamp and the reference for the nearest-in-time survey
            /// distance.
            /// </summary>
            public DateTime AverageTimestamp { get; set; }
            public int TotalDatastacks { get; set; }
            public int LMDatastackCount { get; set; }
            public int HMDatastackCount { get; set; }
            /// <summary>
            /// Null means no LM result; the targeted reprocess then leaves the row's LM fields as
            /// they were.
            /// </summary>
            public StackedChannelData? LMChannelData { get; set; }
            /// <summary>
            /// Null means no HM result, with the same effect for the HM fields.
            /// </summary>
            public StackedChannelData? HMChannelData { get; set; }
            public double ProfileCoordinate { get; set; }
            public double Elevation { get; set; }
            public string UTMZone { get; set; } = string.Empty;

            // Internal lists used during stacking/filtering
            public List<(Datastack ds, int[] filterChoice)> LMDatastackFilters { get; set; } = new();
            /// <summary>
            /// Pairs each HM stack with its per-gate filter choice.
            /// </summary>
            public List<(Datastack ds, int[] filterChoice)> HMDatastackFilters { get; set; } = new();
        }

        /// <summary>
        /// Represents stacked data for a specific channel
        /// </summary>
        public class StackedChannelData
        {
            public int GateCount { get; set; }
            public int DatastackCount { get; set; }

            // Stacked data
            public double[] StackedTaperedData { get; set; } = Array.Empty<double>();
            /// <summary>
            /// Copied into the row's *_VoltageValues_STD fields, with null replaced by an empty
            /// array.
            /// </summary>
            public double[] StackedStandardDeviation { get; set; } = Array.Empty<double>();
            /// <summary>
            /// Copied into the row's *_InUseFlags.
            /// </summary>
            public int[] FilterFlags { get; set; } = Array.Empty<int>();

            // Time-gate information
            public double[] OpenTimes { get; set; } = Array.Empty<double>();
            /// <summary>
            /// Per-gate centre times, alongside the open and close times.
            /// </summary>
            public double[] CenterTimes { get; set; } = Array.Empty<double>();
            /// <summary>
            /// Per-gate close times.
            /// </summary>
            public double[] CloseTimes { get; set; } = Array.Empty<double>();
        }
        #endregion

    }
}
