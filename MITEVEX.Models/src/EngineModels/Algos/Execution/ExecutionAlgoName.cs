 /*
  * Names of the execution algorithms. TheBusyBastard is -1, so an unset field (0) reads as
  * Unknown, which NotSet, Undefined and None also equal. TWAP and SmartTwap equal SmartTWAP (5),
  * and AdapativeChase equals AdaptiveChase.
  */
 namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    public enum ExecutionAlgoName
    {
        TheBusyBastard = -1,
        Unknown = 0,
        Iceberg = 1,
        LimitChase = 2,        
        POV = 3,        
        Scale = 4,        
        SmartTWAP = 5,
        Swarm = 6,       
        TimeSlice = 7,
        AdaptiveChase = 8,
        WickCatcher = 9,

        // Names other parts of the program give these values, and values only they use.
        NotSet = Unknown,
        SmartTwap = SmartTWAP,
        PercentageOfVolume = POV,
        Undefined = Unknown,
        None = Unknown,
        Timeslice = TimeSlice,
        BusyBastard_Victor = TheBusyBastard,
        AdapativeChase = AdaptiveChase,
        TWAP = SmartTWAP,
        TheHamburgFiller = 10,
        /// <summary>
        /// 11 has no name: values jump from TheHamburgFiller (10) to SmartLadder (12).
        /// </summary>
        SmartLadder = 12,
        SmartStrike = 13,
        ScaleStrike = 14,
        SmartClip = 15,
        ManyVice = 16,
        VWAP0 = 17,
        VWAP = 18,
        Custom = 19,
        WicElimination = 20,
        MarketWicker = 21,
        TheWickCatcher = WickCatcher
    }
}
