namespace TEMImager
{
    /// <summary>
    /// Min fields start at double.MaxValue and max fields at double.MinValue so the first value
    /// scanned replaces both.
    /// </summary>
    public class DataBounds
    {
        public double LM_MinVoltage { get; set; } = double.MaxValue;
        public double LM_MaxVoltage { get; set; } = double.MinValue;
        public double HM_MinVoltage { get; set; } = double.MaxValue;
        public double HM_MaxVoltage { get; set; } = double.MinValue;
        /// <summary>
        /// Like the other minimums, this one starts at double.MaxValue, so a smaller-than test
        /// replaces it with the first value scanned.
        /// </summary>
        public double Rhoa_MinValue { get; set; } = double.MaxValue;
        public double Rhoa_MaxValue { get; set; } = double.MinValue;
        public double LM_MinTime { get; set; } = double.MaxValue;
        public double LM_MaxTime { get; set; } = double.MinValue;
        public double HM_MinTime { get; set; } = double.MaxValue;
        public double HM_MaxTime { get; set; } = double.MinValue;
    }
}
