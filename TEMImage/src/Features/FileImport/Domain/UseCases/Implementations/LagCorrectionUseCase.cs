/*
 * Converts each sample's raw GPS fix into projected coordinates and a shifted timestamp that refer
 * to the measuring setup rather than to the GPS antenna, writing the results into the RawData
 * items in place. The public method builds one time shift per transmitter moment from the protocol
 * timing and picks a strategy by instrument type. Every strategy projects latitude/longitude into
 * the requested EPSG grid and stamps each sample with its GPS time plus its moment's shift. They
 * differ in how the position is then moved: averaging two GPS receivers, sliding each sample along
 * the driven track by the antenna's X offset, or pushing all points a fixed distance along a
 * heading. Small static helpers handle binary search, linear interpolation and the final field
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.Extensions.Logging;
using STBReaderNET.Protocol;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

public class LagCorrectionUseCase : ILagCorrectionUseCase
{
    private readonly ILogger<LagCorrectionUseCase> _logger;

    public LagCorrectionUseCase(ILogger<LagCorrectionUseCase> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Entry point: fills UtmX/UtmY/UtmZ/UtmTime (and for some types RxTxDistance or
    /// CorrectedDepthSounder) of every sample, choosing the strategy from instrumentType.
    /// </summary>
    public void CorrectAndCalculateUtmCoordinates(IList<RawData> rawData, int epsg, ProtocolAux aux,
        ProtocolRxTxSpecs rxTxSpecs, ProtocolTiming timing, InstrumentType instrumentType,
        ILagCorrectionSettings settings, double? heading = null)
    {
        // With no samples there is nothing to project; the tTEM path would also index
        // cumulativeDistance[sampleCount - 1] with -1 on an empty list.
        if (rawData.Count == 0)
            return;

        // Index 0 is the low-moment shift and index 1 the high-moment shift, each half of period
        // time × stack size, and is later picked by (int)TransmitterMoment and added as
        // microseconds; e.g. period 1000 with stack 8 gives a 4000 µs shift.
        var timeShifts = new List<double>
            { (double)timing.LM_PeriodTime * timing.LM_StackSize / 2, (double)timing.HM_PeriodTime * timing.HM_StackSize / 2 };
        switch (instrumentType)
        {
            case InstrumentType.tTEM:
            case InstrumentType.floatTEM:
                ApplyTTEMLagCorrection(rawData, epsg, aux, rxTxSpecs, settings, timeShifts,
                    instrumentType == InstrumentType.floatTEM);
                break;
            case InstrumentType.TEM2Go:
                // For TEM2Go, GPS1's Z is the Tx height, GPS0's Z the Rx height, and the absolute
                // Rx coil X offset is the fallback Rx–Tx distance.
                ApplyTEM2GoLagCorrection(rawData, epsg, timeShifts, aux.GPS1_XYZPos.Z, aux.GPS0_XYZPos.Z,
                    System.Math.Abs(rxTxSpecs.RxCoil_XYZPos.X));
                break;
            case InstrumentType.sTEM:
                // If the Rx coil's horizontal distance from the Tx loop centre exceeds half the
                // longer loop side, positions are only projected; otherwise the heading-based
                // shift is applied when a heading is given.
                if (UtmCalculations.Distance(rxTxSpecs.TxLoop_XYZPos.X, rxTxSpecs.TxLoop_XYZPos.Y,
                            rxTxSpecs.RxCoil_XYZPos.X, rxTxSpecs.RxCoil_XYZPos.Y) > 
                    System.Math.Max(rxTxSpecs.TxLoop_XYLength.X, rxTxSpecs.TxLoop_XYLength.Y) / 2f)
                {
                    ApplyNoLagCorrection(rawData, epsg, timeShifts, aux.GPS0_XYZPos.Z);
                }
                else if (heading == null)
                {
                    _logger.LogWarning("No heading provided; skipping sTEM lag correction");
                    ApplyNoLagCorrection(rawData, epsg, timeShifts, aux.GPS0_XYZPos.Z);
                }
                else
                {
                    ApplySTEMLagCorrection(rawData, epsg, timeShifts, rxTxSpecs, heading.Value, aux.GPS0_XYZPos.Z);
                }

                break;
            case InstrumentType.sTEMp:
                ApplyNoLagCorrection(rawData, epsg, timeShifts, aux.GPS0_XYZPos.Z);
                break;
            // For dTEM and unknown types nothing is projected, so UtmX/UtmY/UtmZ/UtmTime keep
            // whatever values they already had.
            case InstrumentType.dTEM:
                _logger.LogWarning("No lag correction defined for instrument type {InstrumentType}", instrumentType);
                break;
            case InstrumentType.xTEM:
                ApplyNoLagCorrection(rawData, epsg, timeShifts, aux.GPS0_XYZPos.Z);
                break;
            default:
                _logger.LogWarning("Unknown instrument type {InstrumentType}; no lag correction applied", instrumentType);
                break;
        }
    }

    /// <summary>
    /// Places each sample midway between the primary GPS (Rx) and the auxiliary GPS (Tx), each
    /// height-corrected by its own antenna height, and picks a Rx–Tx distance per sample.
    /// </summary>
    private void ApplyTEM2GoLagCorrection(IList<RawData> rawData, int epsg, IList<double> timeShifts,
        double txHeight, double rxHeight, double rxTxDistance)
    {
        var transform = new CoordinateTransform(CoordinateTransform.LatLng, CoordinateTransform.EPSG(epsg));
        var lagCorrectedTimes = rawData.Select(p =>
                p.GpsTime.AddMicroseconds(timeShifts[(int)p.TransmitterMoment]))
            .ToList();

        int sampleCount = rawData.Count;
        int missingAuxGpsCount = 0;
        for (int i = 0; i < sampleCount; i++)
        {
            double? auxDistance = null;
            double corX = 0;
            double corY = 0;
            // Without an auxiliary fix corZ keeps the primary's height-corrected altitude, so the
            // averaging below leaves the primary position unchanged.
            double corZ = rawData[i].GpsAltitude - rxHeight;
            
            (rawData[i].UtmX, rawData[i].UtmY) = transform.Transform(rawData[i].GpsLongitude, rawData[i].GpsLatitude);
            rawData[i].UtmZ = rawData[i].GpsAltitude-rxHeight;
            
            if (rawData[i].AuxiliaryGps != null)
            {
                (corX, corY) = transform.Transform(rawData[i].AuxiliaryGps!.Longitude, rawData[i].AuxiliaryGps!.Latitude);
                corZ = rawData[i].AuxiliaryGps!.Altitude - txHeight;

                // Horizontal separation of the two receivers, used as the Rx–Tx distance when no
                // coil distance is recorded.
                auxDistance = UtmCalculations.Distance(rawData[i].UtmX, rawData[i].UtmY, corX, corY);
            }
            else
            {
                missingAuxGpsCount++;
                corY = rawData[i].UtmY;
                corX = rawData[i].UtmX;
            }

            // Midpoint of the two receivers; e.g. primary X 1000 and auxiliary X 1010 give 1005.
            rawData[i].UtmX = (rawData[i].UtmX + corX) / 2.0;
            rawData[i].UtmY = (rawData[i].UtmY + corY) / 2.0;
            rawData[i].UtmZ = (rawData[i].UtmZ + corZ) / 2.0;
            rawData[i].UtmTime = lagCorrectedTimes[i];
            // Rx–Tx distance precedence: a positive CoilDistance, then a positive
            // CoilDistanceBField, then the GPS-to-GPS distance, then the fixed coil offset.
            if (rawData[i].AuxiliaryDevice1Data.TryGetValue("CoilDistance", out double coilDistance) && coilDistance > 0)
                rawData[i].RxTxDistance = coilDistance;
            else if (rawData[i].AuxiliaryDevice1Data.TryGetValue("CoilDistanceBField", out double coilDistanceBField) &&
                     coilDistanceBField > 0)
                rawData[i].RxTxDistance = coilDistanceBField;
            else if (auxDistance != null)
                rawData[i].RxTxDistance = auxDistance.Value;
            else
                rawData[i].RxTxDistance = rxTxDistance;
        }

        if (missingAuxGpsCount > 0)
            _logger.LogWarning("Auxiliary GPS data missing for {MissingCount} of {SampleCount} TEM2Go samples; using the primary GPS position for those",
                missingAuxGpsCount, sampleCount);
    }

    /// <summary>
    /// Towed-system correction: each sample's position is moved along the driven track by the
    /// distance between the GPS antenna and the Tx/Rx midpoint, looking back along the track when
    /// the antenna's X offset is greater than that midpoint and ahead otherwise; for floatTEM the
    /// depth-sounder reading is moved with it.
    /// </summary>
    private void ApplyTTEMLagCorrection(IList<RawData> rawData, int epsg, ProtocolAux aux,
        ProtocolRxTxSpecs rxTxSpecs, ILagCorrectionSettings settings, IList<double> timeShifts, bool lagWaterDepth = false)
    {
        int sampleCount = rawData.Count;
        var lagCorrectedTimes = rawData.Select(p =>
                p.GpsTime.AddMicroseconds(timeShifts[(int)p.TransmitterMoment]))
            .ToList();
        // orderedIndices[k] is the original index of the k-th earliest sample; ties in GpsTime
        // keep their input order, so the ordering is deterministic.
        var orderedIndices = Enumerable.Range(0, sampleCount)
            .OrderBy(i => rawData[i].GpsTime)
            .ThenBy(i => i)
            .ToList();
        // Despite the name, this array is indexed by original index and holds that sample's
        // position in time order, i.e. the inverse of orderedIndices.
        var originalIndexBySortedIndex = new int[sampleCount];

        for (int originalIndex = 0; originalIndex < sampleCount; originalIndex++)
            originalIndexBySortedIndex[orderedIndices[originalIndex]] = originalIndex;

        // Depth is taken from auxiliary device 1 first, then device 2; samples without a reading
        // hold null.
        List<double?>? originalWaterDepths = lagWaterDepth
            ? rawData.Select(p =>
                p.AuxiliaryDevice1Data.ContainsKey("DepthSounder")
                    ? p.AuxiliaryDevice1Data["DepthSounder"]
                    : p.AuxiliaryDevice2Data.ContainsKey("DepthSounder")
                        ? p.AuxiliaryDevice2Data["DepthSounder"]
                        : (double?)null).ToList()
            : null;

        // The offset uses X offsets only; e.g. GPS X 2, Tx X -4, Rx X -6 give a midpoint of -5, a
        // distance of 7 and gpsIsToRight true.
        var txRxMiddle = (rxTxSpecs.TxLoop_XYZPos.X + rxTxSpecs.RxCoil_XYZPos.X) / 2.0;
        var rxTxDistance = System.Math.Abs((double)aux.GPS0_XYZPos.X - txRxMiddle);
        var gpsIsToRight = (double)aux.GPS0_XYZPos.X - txRxMiddle > 0;

        var transform = new CoordinateTransform(CoordinateTransform.LatLng, CoordinateTransform.EPSG(epsg));
        double[] rxAppUtmX = new double[sampleCount];
        double[] rxAppUtmY = new double[sampleCount];
        double[] rxAppUtmZ = new double[sampleCount];
        double[]? correctedWaterDepths = originalWaterDepths is null ? null : new double[sampleCount];
        for (int i = 0; i < sampleCount; i++) // Set all values at the approximate GPS position
        {
            (rawData[i].UtmX, rawData[i].UtmY) = transform.Transform(rawData[i].GpsLongitude, rawData[i].GpsLatitude);
            rawData[i].UtmZ = rawData[i].GpsAltitude - aux.GPS0_XYZPos.Z;
        }

        // The rx* and correctedWaterDepths arrays are filled in time order: element i belongs to
        // the i-th earliest sample, and a missing depth becomes NaN.
        for (int i = 0; i < sampleCount; i++)
        {
            int sortedIndex = orderedIndices[i];

            if (correctedWaterDepths != null)
                correctedWaterDepths[i] = originalWaterDepths![sortedIndex] ?? double.NaN;

            // The position at the lag-shifted time is interpolated towards the next sample in
            // time; the last sample has no successor and keeps its own position.
            if (i < sampleCount - 1)
            {
                int nextSortedIndex = orderedIndices[i + 1];
                (rxAppUtmX[i], rxAppUtmY[i], rxAppUtmZ[i]) = InterpolateUtmCoordinate(
                    rawData[sortedIndex], lagCorrectedTimes[sortedIndex], rawData[nextSortedIndex]);
            }
            else
            {
                (rxAppUtmX[i], rxAppUtmY[i], rxAppUtmZ[i]) = InterpolateUtmCoordinate(
                    rawData[sortedIndex], lagCorrectedTimes[sortedIndex], null);
            }
        }

        // For an antenna within 0.5 m of the midpoint, no track shift is done; each sample only
        // receives its time-interpolated position, looked up through its sorted position.
        if (rxTxDistance <= 0.5)
        {
            for (int i = 0; i < sampleCount; i++)
            {
                int originalIndex = originalIndexBySortedIndex[i];
                SetCorrectedPosition(rawData[i], rxAppUtmX[originalIndex], rxAppUtmY[originalIndex],
                    rxAppUtmZ[originalIndex], lagCorrectedTimes[i],
                    correctedWaterDepths is null ? null : correctedWaterDepths[originalIndex]);
            }

            return;
        }

        // Lengths between consecutive time-ordered positions; a segment counts as zero when its
        // starting sample moved slower than HoldSpeed, so GPS jitter while stationary does not add
        // track distance.
        var segmentLengths = new double[System.Math.Max(0, sampleCount - 1)];
        for (int i = 1; i < sampleCount; i++)
        {
            var dx = rxAppUtmX[i] - rxAppUtmX[i - 1];
            var dy = rxAppUtmY[i] - rxAppUtmY[i - 1];
            var segmentLength = System.Math.Sqrt(dx * dx + dy * dy);
            if (rawData[orderedIndices[i - 1]].GpsSpeed < settings.HoldSpeed)
                segmentLength = 0;
            segmentLengths[i - 1] = segmentLength;
        }

        // Running distance along the track in time order; it never decreases, which
        // LowerBoundIndex relies on.
        var cumulativeDistance = new double[sampleCount];
        for (int i = 1; i < sampleCount; i++)
            cumulativeDistance[i] = cumulativeDistance[i - 1] + segmentLengths[i - 1];

        // A negative correction margin is treated as zero.
        double lagDistance = rxTxDistance + System.Math.Max(0, settings.CorrectionMarginInMeters);
        int firstCorrectableIndex = 0;
        // First time-ordered position whose driven distance reaches lagDistance; before it there
        // is not enough track behind to look back on.
        while (firstCorrectableIndex < sampleCount && cumulativeDistance[firstCorrectableIndex] < lagDistance)
        {
            firstCorrectableIndex++;
        }

        // Track start and end values used to freeze samples whose target lies where no track
        // exists.
        double lastTrackDistance = cumulativeDistance[System.Math.Max(0, sampleCount - 1)];
        double trackEndX = rxAppUtmX[0];
        double trackEndY = rxAppUtmY[0];
        double trackEndZ = rxAppUtmZ[0];
        double lastTrackX = rxAppUtmX[System.Math.Max(0, sampleCount - 1)];
        double lastTrackY = rxAppUtmY[System.Math.Max(0, sampleCount - 1)];
        double? trackEndWaterDepth = correctedWaterDepths is null ? null : correctedWaterDepths[0];
        double? lastWaterDepth = correctedWaterDepths is null ? null : correctedWaterDepths[System.Math.Max(0, sampleCount - 1)];
        double lastTrackZ = rxAppUtmZ[System.Math.Max(0, sampleCount - 1)];

        // Here i is the original index and sortedIndex its position in time order, so results are
        // written back to the input order.
        for (int i = 0; i < sampleCount; i++)
        {
            int sortedIndex = originalIndexBySortedIndex[i];
            // Looking back subtracts the offset and looking ahead adds it; e.g. cumulative 20 with
            // offset 7 gives a target of 13.
            double targetDistance = gpsIsToRight ? cumulativeDistance[sortedIndex] - rxTxDistance : cumulativeDistance[sortedIndex] + rxTxDistance;

            double correctedX;
            double correctedY;
            double correctedZ;
            double? correctedWaterDepth = null;
            bool outOfTrackBounds =
                targetDistance < 0 ||
                targetDistance > cumulativeDistance[sampleCount - 1];
            // Looking back needs lagDistance of track behind the sample; looking ahead needs
            // lagDistance of track remaining after it.
            bool insufficientPast = gpsIsToRight && sortedIndex < firstCorrectableIndex;
            bool insufficientFuture = !gpsIsToRight && lastTrackDistance - cumulativeDistance[sortedIndex] < lagDistance;

            // Such samples take the first track point when looking back and the last track point
            // when looking ahead.
            if (outOfTrackBounds || insufficientPast || insufficientFuture)
            {
                if (gpsIsToRight)
                {
                    correctedX = trackEndX;
                    correctedY = trackEndY;
                    correctedZ = trackEndZ;
                    correctedWaterDepth = trackEndWaterDepth;
                }
                else
                {
                    correctedX = lastTrackX;
                    correctedY = lastTrackY;
                    correctedZ = lastTrackZ;
                    correctedWaterDepth = lastWaterDepth;
                }

                _logger.LogTrace("Froze datapoint {SampleIndex} to the track end point (out of bounds: {OutOfBounds}, insufficient history: {InsufficientHistory}, insufficient future: {InsufficientFuture})",
                    i, outOfTrackBounds, insufficientPast, insufficientFuture);
            }
            else
            {
                // First track index whose cumulative distance is at least the target; the segment
                // from the previous index to it contains the target.
                int upperTrackIndex = LowerBoundIndex(cumulativeDistance, targetDistance);
                int lowerTrackIndex = System.Math.Max(0, upperTrackIndex - 1);

                if (upperTrackIndex >= sampleCount)
                {
                    correctedX = rxAppUtmX[sampleCount - 1];
                    correctedY = rxAppUtmY[sampleCount - 1];
                    correctedZ = rxAppUtmZ[sampleCount - 1];
                    correctedWaterDepth = correctedWaterDepths is null ? null : correctedWaterDepths[sampleCount - 1];
                    
                    _logger.LogTrace("Target of datapoint {SampleIndex} is past the track end; using the last position", i);
                }
                else
                {
                    double segmentDistance = cumulativeDistance[upperTrackIndex] - cumulativeDistance[lowerTrackIndex];
                    // Fraction of the segment; e.g. cumulative 10 and 15 with target 13 give t =
                    // 0.6. A zero-length segment (stationary stretch or target 0) uses the lower
                    // point.
                    double t = segmentDistance > 1e-9
                        ? (targetDistance - cumulativeDistance[lowerTrackIndex]) / segmentDistance
                        : 0.0;

                    // If the bracketing points are farther apart than MaxInterpolationGap, the
                    // sample keeps its own time-interpolated position rather than one interpolated
                    // across the gap.
                    if (UtmCalculations.Distance(rxAppUtmX[upperTrackIndex], rxAppUtmY[upperTrackIndex], rxAppUtmX[lowerTrackIndex], rxAppUtmY[lowerTrackIndex]) > settings.MaxInterpolationGap)
                    {
                        correctedX = rxAppUtmX[sortedIndex];
                        correctedY = rxAppUtmY[sortedIndex];
                        correctedZ = rxAppUtmZ[sortedIndex];
                        correctedWaterDepth = correctedWaterDepths is null ? null : correctedWaterDepths[sortedIndex];
                        _logger.LogTrace("Kept original coordinate of datapoint {SampleIndex} due to a gap", i);
                    }
                    else
                    {
                        correctedX = LerpDouble(rxAppUtmX[lowerTrackIndex], rxAppUtmX[upperTrackIndex], t);
                        correctedY = LerpDouble(rxAppUtmY[lowerTrackIndex], rxAppUtmY[upperTrackIndex], t);
                        correctedZ = LerpDouble(rxAppUtmZ[lowerTrackIndex], rxAppUtmZ[upperTrackIndex], t);
                        if (correctedWaterDepths != null)
                            correctedWaterDepth = LerpDouble(correctedWaterDepths[lowerTrackIndex], correctedWaterDepths[upperTrackIndex], t);
                    }
                }
            }

            SetCorrectedPosition(rawData[i], correctedX, correctedY, correctedZ, lagCorrectedTimes[i], correctedWaterDepth);
        }
    }

    /// <summary>
    /// Writes the final position and time; a null depth leaves the auxiliary data untouched, while
    /// a value is stored under CorrectedDepthSounder in device 1's data.
    /// </summary>
    private static void SetCorrectedPosition(RawData sample, double utmX, double utmY, double utmZ, 
        System.DateTime utmTime, double? waterDepth)
    {
        sample.UtmX = utmX;
        sample.UtmY = utmY;
        sample.UtmZ = utmZ;
        sample.UtmTime = utmTime;
        if (waterDepth != null)
            sample.AuxiliaryDevice1Data["CorrectedDepthSounder"] = waterDepth.Value;
    }

    /// <summary>
    /// Projects positions and shifted times, then moves every sample by the same distance along one
    /// heading: the loop diagonal plus 2.5 m.
    /// </summary>
    private void ApplySTEMLagCorrection(IList<RawData> rawData, int epsg, IList<double> timeShifts, ProtocolRxTxSpecs rxTxSpecs, 
        double heading, double gpsHeight)
    {
        var lagCorrectedTimes = rawData.Select(p =>
                p.GpsTime.AddMicroseconds(timeShifts[(int)p.TransmitterMoment]))
            .ToList();

        int sampleCount = rawData.Count;

        var transform = new CoordinateTransform(CoordinateTransform.LatLng, CoordinateTransform.EPSG(epsg));
        for (int i = 0; i < sampleCount; i++) // Set all values at the approximate GPS position
        {
            (rawData[i].UtmX, rawData[i].UtmY) = transform.Transform(rawData[i].GpsLongitude, rawData[i].GpsLatitude);
            rawData[i].UtmZ = rawData[i].GpsAltitude - gpsHeight;
            rawData[i].UtmTime = lagCorrectedTimes[i];
        }

        // An out-of-range or non-finite heading leaves the samples at their projected GPS
        // positions with shifted times already set.
        if (double.IsFinite(heading) == false || heading < -180 || heading > 360)
        {
            _logger.LogWarning("Invalid heading {Heading}, expected between -180 and 360; skipping sTEM lag correction", heading);
            return;
        }

        // E.g. a 10 × 10 loop gives √200 + 2.5 ≈ 16.64 m.
        var tempLagDistance = System.Math.Sqrt(System.Math.Pow(rxTxSpecs.TxLoop_XYLength.X, 2) +
                                        System.Math.Pow(rxTxSpecs.TxLoop_XYLength.Y, 2)) + 2.5;

        for (int i = 0; i < sampleCount; i++)
        {
            // The heading is taken in degrees clockwise from grid north: sine moves X and cosine
            // moves Y, so 90° adds about 16.64 m to X and nothing to Y.
            rawData[i].UtmX += tempLagDistance * System.Math.Sin(heading * System.Math.PI / 180);
            rawData[i].UtmY += tempLagDistance * System.Math.Cos(heading  * System.Math.PI / 180);
        }
    }

    /// <summary>
    /// Only projects GPS positions, subtracts the antenna height and applies the moment time shift;
    /// no horizontal movement.
    /// </summary>
    private void ApplyNoLagCorrection(IList<RawData> rawData, int epsg, IList<double> timeShifts, double gpsHeight)
    {
        var lagCorrectedTimes = rawData.Select(p =>
                p.GpsTime.AddMicroseconds(timeShifts[(int)p.TransmitterMoment]))
            .ToList();

        int sampleCount = rawData.Count;

        var transform = new CoordinateTransform(CoordinateTransform.LatLng, CoordinateTransform.EPSG(epsg));
        for (int i = 0; i < sampleCount; i++) // Set all values at the approximate GPS position
        {
            (rawData[i].UtmX, rawData[i].UtmY) = transform.Transform(rawData[i].GpsLongitude, rawData[i].GpsLatitude);
            rawData[i].UtmZ = rawData[i].GpsAltitude - gpsHeight;
            rawData[i].UtmTime = lagCorrectedTimes[i];
        }
    }

    /// <summary>
    /// Binary search for the first index whose value is not less than the given value, returning
    /// Count when all are smaller; e.g. [0, 5, 5, 9] with 5 returns 1 and with 10 returns 4.
    /// </summary>
    private static int LowerBoundIndex(System.Collections.Generic.IReadOnlyList<double> sortedAscending, double value)
    {
        int left = 0;
        int right = sortedAscending.Count;
        while (left < right)
        {
            // Midpoint written as left plus half the span so left + right cannot overflow.
            int mid = left + ((right - left) >> 1);
            if (sortedAscending[mid] < value)
                left = mid + 1;
            else
                right = mid;
        }

        return left;
    }

    /// <summary>
    /// Inclusive test of whether the Rx position lies inside the axis-aligned rectangle of the Tx
    /// loop centred on txPos.
    /// </summary>
    private static bool IsInLoop(Vector3 rxPos, Vector3 txPos, Vector2 txLengths)
    {
        float minX = txPos.X - txLengths.X / 2;
        float maxX = txPos.X + txLengths.X / 2;
        float minY = txPos.Y - txLengths.Y / 2;
        float maxY = txPos.Y + txLengths.Y / 2;

        // Check if x and y coordinates fall within the specified ranges
        return rxPos.X >= minX && rxPos.X <= maxX && rxPos.Y >= minY && rxPos.Y <= maxY;
    }

    private static double LerpDouble(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// Looks up a key in device 1's data, then device 2's; when neither has it the result is false
    /// and value is 0.
    /// </summary>
    private static bool TryGetAuxDeviceValue(
        System.Collections.Generic.Dictionary<string, double> device1,
        System.Collections.Generic.Dictionary<string, double> device2,
        string key,
        out double value)
    {
        if (device1.TryGetValue(key, out value))
            return true;

        if (device2.TryGetValue(key, out value))
            return true;

        return false;
    }
    
    /// <summary>
    /// Position of currentPoint moved towards nextPoint in proportion to how far centerTime lies
    /// between their GPS times; without a next point or when centerTime falls after the next point,
    /// currentPoint's own position is returned.
    /// </summary>
    private static (double x, double y, double z) InterpolateUtmCoordinate(RawData currentPoint, DateTime centerTime, RawData? nextPoint)
    {
        if (currentPoint == null && nextPoint == null)
            throw new ArgumentException("Both points are null");

        if (currentPoint == null)
            return (nextPoint!.UtmX, nextPoint.UtmY, nextPoint.UtmZ);

        if (nextPoint == null)
            return (currentPoint.UtmX, currentPoint.UtmY, currentPoint.UtmZ);

        var lerpToCenterTime = centerTime.Subtract(currentPoint.GpsTime);
        var lerpBackup = nextPoint.GpsTime.Subtract(currentPoint.GpsTime);

        // No extrapolation past the next sample: if the time shift is larger than the gap to the
        // next fix, the current position is kept.
        if (lerpBackup < lerpToCenterTime)
            return (currentPoint.UtmX, currentPoint.UtmY, currentPoint.UtmZ);

        // E.g. current at 0 s, next at 1 s and centerTime at 0.25 s give t = 0.25, a quarter of
        // the way to the next position.
        var t = lerpToCenterTime.TotalSeconds / lerpBackup.TotalSeconds;
        return (
            LerpDouble(currentPoint.UtmX, nextPoint.UtmX, t),
            LerpDouble(currentPoint.UtmY, nextPoint.UtmY, t),
            LerpDouble(currentPoint.UtmZ, nextPoint.UtmZ, t)
        );
    }
}
