namespace STBReaderNET.Protocol;

/// <summary>Transmitter timing per moment; times in microseconds.</summary>
public class ProtocolTiming
{
    public int LM_PeriodTime;
    public int HM_PeriodTime;
    public int LM_StackSize;
    public int HM_StackSize;
    public int LM_OnTime;
    public int HM_OnTime;
}
