/*
 * Chooses inversion runtime settings from the constraint code and the instrument specs of the
 * selected lines. Each non-null spec is classified first by its instrument type text, or failing
 * that by its longest gate centre time. The set of distinct known classes then sets the display
 * classification and reason. Only a single agreed class picks class-specific values; no known
 * class, or several, fall back to the Unknown defaults.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Lupus_Output;
using TEMImager.Services;

namespace TEMImager.Views
{
    internal static class InversionRuntimeDefaults
    {
        /// <summary>
        /// A null specs sequence is treated as empty and null entries are skipped, so with no
        /// usable specs the result is "Unknown" with LateralSmoothness 1.3 (or 1.5 for "SCI"),
        /// scale power 1.0 and SCI distance 150.
        /// </summary>
        internal static RuntimePreset Resolve(string? constraintCode, IEnumerable<RxTxSpecs?>? specs)
        {
            // Exact match ignoring case: "sci" enables the 1.5 smoothness, "SCIC" or null does
            // not.
            bool isScic = string.Equals(constraintCode, "SCI", StringComparison.OrdinalIgnoreCase);
            List<(InstrumentClass Class, string Reason)> classifications = (specs ?? Enumerable.Empty<RxTxSpecs?>())
                .Where(spec => spec != null)
                .Select(spec => Classify(spec!))
                .ToList();

            // Unknown results are dropped before counting, so one sTEM spec plus one
            // unclassifiable spec still resolves to sTEM.
            List<InstrumentClass> distinctClasses = classifications
                .Select(item => item.Class)
                .Where(item => item != InstrumentClass.Unknown)
                .Distinct()
                .ToList();

            string classification;
            string reason;

            // An empty distinct list with entries present means every spec was Unknown. Their
            // identical reasons are joined with " | ", e.g. two such specs repeat the same
            // sentence twice.
            if (distinctClasses.Count == 0)
            {
                classification = "Unknown";
                reason = classifications.Count == 0
                    ? "No RxTxSpecs resolved for selected inversion lines."
                    : string.Join(" | ", classifications.Select(item => item.Reason));
            }
            else if (distinctClasses.Count > 1)
            {
                classification = "Mixed";
                reason = "Selected inversion lines resolve to multiple instrument classes; falling back to current instrument-dependent behavior.";
            }
            else
            {
                InstrumentClass chosenClass = distinctClasses[0];
                classification = ToDisplayName(chosenClass);
                // The first matching classification supplies the reason, so later specs of the
                // same class add nothing to it.
                reason = classifications.First(item => item.Class == chosenClass).Reason;
            }

            // A Mixed selection also maps to Unknown here. For example, one sTEM line plus one
            // TTEM line gives SciMaxDistance 150 rather than 500.
            InstrumentClass resolvedClass = distinctClasses.Count == 1
                ? distinctClasses[0]
                : InstrumentClass.Unknown;

            return new RuntimePreset(
                LateralSmoothness: isScic ? 1.5 : 1.3,
                LcAutoScalePower: ResolveLcAutoScalePower(resolvedClass),
                SciMaxDistance: ResolveSciMaxDistance(resolvedClass),
                Classification: classification,
                Reason: reason);
        }

        /// <summary>
        /// Every branch, including the default, yields 1.0, so the class does not change this
        /// value.
        /// </summary>
        private static double ResolveLcAutoScalePower(InstrumentClass instrumentClass)
        {
            return instrumentClass switch
            {
                InstrumentClass.TEM2Go => 1.0,
                InstrumentClass.TTEM => 1.0,
                InstrumentClass.sTEMp => 1.0,
                InstrumentClass.sTEM => 1.0,
                _ => 1.0
            };
        }

        /// <summary>
        /// sTEMp and sTEM get 500; TEM2Go, TTEM and Unknown get 150.
        /// </summary>
        private static double ResolveSciMaxDistance(InstrumentClass instrumentClass)
        {
            return instrumentClass switch
            {
                InstrumentClass.sTEMp => 500.0,
                InstrumentClass.sTEM => 500.0,
                InstrumentClass.TEM2Go => 150.0,
                InstrumentClass.TTEM => 150.0,
                _ => 150.0
            };
        }

        /// <summary>
        /// The instrument type text is tried before gate times. A non-empty type that matches none
        /// of the patterns falls through to the gate-time heuristic.
        /// </summary>
        private static (InstrumentClass Class, string Reason) Classify(RxTxSpecs spec)
        {
            string instrumentType = spec.InstrumentType?.Trim() ?? string.Empty;
            double maxGateTime = GetMaxGateTime(spec);

            if (!string.IsNullOrWhiteSpace(instrumentType))
            {
                // TEM2GO is tested before TTEM, so a type string containing both substrings
                // classifies as TEM2Go.
                if (instrumentType.IndexOf("TEM2GO", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return (InstrumentClass.TEM2Go, $"InstrumentType '{instrumentType}' matched TEM2Go from RxTxSpecsJson.");
                }

                if (instrumentType.IndexOf("TTEM", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return (InstrumentClass.TTEM, $"InstrumentType '{instrumentType}' matched tTEM from RxTxSpecsJson.");
                }

                if (instrumentType.IndexOf("STEMP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    instrumentType.IndexOf("STEMPROFILER", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return (InstrumentClass.sTEMp, $"InstrumentType '{instrumentType}' matched sTEMp from RxTxSpecsJson.");
                }

                // Unlike the substring checks above, sTEM needs the whole trimmed type to equal
                // "STEM" ignoring case, so "sTEM-X" is not matched here.
                if (string.Equals(instrumentType, "sTEM", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(instrumentType, "STEM", StringComparison.OrdinalIgnoreCase))
                {
                    return (InstrumentClass.sTEM, $"InstrumentType '{instrumentType}' matched sTEM from RxTxSpecsJson.");
                }
            }

            // Thresholds rise in order: under 0.5 ms TEM2Go, under 1 ms TTEM, under 5 ms sTEMp,
            // otherwise sTEM. A 0.0008 s maximum gives TTEM, and 0.01 s gives sTEM.
            if (maxGateTime > 0)
            {
                if (maxGateTime < 0.0005)
                {
                    return (InstrumentClass.TEM2Go, $"Instrument type unavailable; max gate time {maxGateTime:G3}s matched TEM2Go heuristic.");
                }

                if (maxGateTime < 0.001)
                {
                    return (InstrumentClass.TTEM, $"Instrument type unavailable; max gate time {maxGateTime:G3}s matched tTEM heuristic.");
                }

                if (maxGateTime < 0.005)
                {
                    return (InstrumentClass.sTEMp, $"Instrument type unavailable; max gate time {maxGateTime:G3}s matched sTEMp heuristic.");
                }

                return (InstrumentClass.sTEM, $"Instrument type unavailable; max gate time {maxGateTime:G3}s matched sTEM heuristic.");
            }

            return (InstrumentClass.Unknown, "Instrument type and gate-time heuristics were unavailable.");
        }

        /// <summary>
        /// Null or empty gate arrays count as 0, so a spec with neither returns 0 and Classify
        /// treats the gate time as unavailable.
        /// </summary>
        private static double GetMaxGateTime(RxTxSpecs spec)
        {
            double lowMomentMax = spec.LM_GateCentreTime is { Length: > 0 } ? spec.LM_GateCentreTime.Max() : 0;
            double highMomentMax = spec.HM_GateCentreTime is { Length: > 0 } ? spec.HM_GateCentreTime.Max() : 0;
            return Math.Max(lowMomentMax, highMomentMax);
        }

        private static string ToDisplayName(InstrumentClass instrumentClass)
        {
            return instrumentClass switch
            {
                InstrumentClass.TEM2Go => "TEM2Go",
                InstrumentClass.TTEM => "TTEM",
                InstrumentClass.sTEMp => "sTEMp",
                InstrumentClass.sTEM => "sTEM",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Immutable result carrier. The explicit constructor and Deconstruct let callers build and
        /// unpack it positionally in the five-value order.
        /// </summary>
        internal sealed record RuntimePreset
        {
            public double LateralSmoothness { get; init; }

            public double LcAutoScalePower { get; init; }

            public double SciMaxDistance { get; init; }

            public string Classification { get; init; }

            public string Reason { get; init; }

            public RuntimePreset(double LateralSmoothness, double LcAutoScalePower, double SciMaxDistance, string Classification, string Reason)
            {
                this.LateralSmoothness = LateralSmoothness;
                this.LcAutoScalePower = LcAutoScalePower;
                this.SciMaxDistance = SciMaxDistance;
                this.Classification = Classification;
                this.Reason = Reason;
            }

            public void Deconstruct(out double LateralSmoothness, out double LcAutoScalePower, out double SciMaxDistance, out string Classification, out string Reason)
            {
                LateralSmoothness = this.LateralSmoothness;
                LcAutoScalePower = this.LcAutoScalePower;
                SciMaxDistance = this.SciMaxDistance;
                Classification = this.Classification;
                Reason = this.Reason;
            }
        }

        /// <summary>
        /// Unknown is listed first, so a default-valued InstrumentClass is Unknown.
        /// </summary>
        private enum InstrumentClass
        {
            Unknown,
            TEM2Go,
            TTEM,
            sTEMp,
            sTEM
        }
    }
}
