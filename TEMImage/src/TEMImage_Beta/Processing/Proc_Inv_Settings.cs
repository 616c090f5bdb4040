/*
 * Holds fixed tuning values for station-stack processing and inversion, grouped into nested
 * classes by stage. The stacking code reads SpikeThreshold as the modified Z-score cut-off: a
 * sample is kept only if 0.6745·|value − median|/MAD is below 3.5. It reads MaxStd as a limit on
 * the relative stacked standard deviation, so 0.25 rejects gates above 25%. Every member is const,
 * so its value is copied into each caller at compile time, and callers built separately must be
 * recompiled to see a change.
 */
namespace TEMImage_Beta.Processing
{
    public class Proc_Inv_Settings
    {
        // ================================================================
        // General settings
        // ================================================================
        public class General
        {
            public const double FileVersion = 1.0;
        }

        // ================================================================
        // Spike filter settings
        // ================================================================
        public class SpikeFilter
        {
            /// <summary>
            /// Modified Z-score threshold for outlier rejection.
            /// </summary>
            public const double SpikeThreshold = 3.5;
            public const int StaticModeThreshold = 500;
        }

        // ================================================================
        // Station stack settings
        // ================================================================
        public class StationStack
        {
            /// <summary>
            /// Same size as the default station spacing of
            /// TrapezProcessing.GroupRawForProgressiveGatePositioning, which takes its spacing as a
            /// parameter with its own default of 10.0 rather than reading this constant.
            /// </summary>
            public const double StackSizeMeter = 10.0;
            public const double StackSizeTime = 5.0;
            public const int MinNumberData = 10;
            public const int GPSDevice = 0;
        }

        // ================================================================
        // Smoothness filter settings - Fixed Channel
        // ================================================================
        public class SmoothnessFilter
        {
            public const double Threshold = 1.0;
            public const int NBackStep = 1;
            public const int NSkipEarlyGates = 0;
            public const double StartTime = 1e-5;
            public const double EndTime = 2e-5;

            public const double Threshold_avg = 1.5;
            public const int NBackStep_avg = 0;
            public const int NSkipEarlyGates_avg = 1;
            public const double StartTime_avg = 5e-5;
            public const double EndTime_avg = 10.0;

            // ================================================================
            // Smoothness filter settings - Trapez Channel
            // ================================================================
            public const double LM_Threshold = 100.0;
            public const int LM_NBackStep = 0;
            public const int LM_NSkipEarlyGates = 1;
            public const double LM_StartTime = 1e-5;
            public const double LM_EndTime = 3e-5;

            /// <summary>
            /// MedianLoop uses this LM_*_avg set for every channel name other than HM. It passes
            /// threshold, early-gate skip count, back-step count and start/end times to
            /// SmoothnessFilter_stationstack together with the gate centre times in seconds.
            /// </summary>
            public const double LM_Threshold_avg = 2.0;
            public const int LM_NBackStep_avg = 0;
            public const int LM_NSkipEarlyGates_avg = 2;
            public const double LM_StartTime_avg = 1e-5;
            public const double LM_EndTime_avg = 1e-4;

            public const double HM_Threshold = 100.0;
            public const int HM_NBackStep = 0;
            public const int HM_NSkipEarlyGates = 0;
            public const double HM_StartTime = 1e-5;
            public const double HM_EndTime = 5e-5;

            /// <summary>
            /// Chosen by MedianLoop when the channel equals HM ignoring case; against the LM set it
            /// keeps the same skip count of 2 but uses start time 7e-5 instead of 1e-5 and end time
            /// 10.0 instead of 1e-4.
            /// </summary>
            public const double HM_Threshold_avg = 2.0;
            public const int HM_NBackStep_avg = 0;
            public const int HM_NSkipEarlyGates_avg = 2;
            public const double HM_StartTime_avg = 7e-5;
            public const double HM_EndTime_avg = 10.0;
        }

        // ================================================================
        // Simple filters
        // ================================================================
        public class SimpleFilters
        {
            // ================================================================
            // Simple filters - Trapez Channel
            // ================================================================
            public const double MaxStd = 0.25;
            public const int SignFilter = 1;
            /// <summary>
            /// After the smoothness and relative-SD checks, MedianLoop clears every HM flag when
            /// fewer than 3 HM gates remain valid; for example, 2 surviving gates out of 20 turn
            /// the whole HM channel off.
            /// </summary>
            public const int HM_MinValidGates = 3;
            /// <summary>
            /// LM needs only one surviving gate, so the LM channel is cleared only when no gate
            /// passes both checks.
            /// </summary>
            public const int LM_MinValidGates = 1;
            public const double MinDBdt = 1e-16;
        }

        // ================================================================
        // Inversion settings
        // ================================================================
        public class Inversion
        {
            public const string UseMoment = "LMHM";
            public const int NLayer = 20;
            public const double DepthLastLayer = 100.0;

            public const double ResStartInitial = 50.0;
            public const double VerticalConstraint = 2.0;
            public const double PriorConstraintInitial = 1.5;

            public const double DataFitLevel1 = 1.5;
            public const double DataFitLevel2 = 3.0;
            public const double DataFitLevel3 = 5.0;

            public const int DebugLevel = 0;
        }
    }
}
