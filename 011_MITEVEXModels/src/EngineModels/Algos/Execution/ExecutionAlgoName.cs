 namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// TheBusyBastard is -1, below Unknown, so a default value is Unknown.
    /// </summary>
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
        WickCatcher = 9
    }
}
