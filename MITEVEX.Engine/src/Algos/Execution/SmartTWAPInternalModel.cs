/*
 * Holds one timestamped snapshot of execution tracking values: seconds elapsed, a target volume
 * line with upper and lower deviation lines, and two filled-volume figures.
 */
using System;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Engine.Algos.Execution
{
    public class SmartTWAPInternalModel
    {
        public DateTime DateTimeUTC { get; set; }
        public int SecondsSinceStart { get; set; }
        
        public decimal UpperDeviationLine { get; set; }
        public decimal TargetVolumeLine { get; set; }
        public decimal LowerDeviationLine { get; set; }
        public decimal FilledVolumeAbs { get; set; }
        public decimal FilledVolume { get; set; }


        public override string ToString()
        {
            // The cast on null selects the SWSerializer overload that takes JsonSerializerOptions.
            return SWSerializer.Serialize(this, (System.Text.Json.JsonSerializerOptions)null);
        }
    }
}
