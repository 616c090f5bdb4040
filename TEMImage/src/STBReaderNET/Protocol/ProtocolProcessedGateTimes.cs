namespace STBReaderNET.Protocol;

/// <summary>Gate open, center and close times of channel A per moment, in microseconds.</summary>
public class ProtocolProcessedGateTimes
{
    public double[] LM_ChA_OpenTime = [];
    public double[] LM_ChA_CenterTime = [];
    public double[] LM_ChA_CloseTime = [];
    public double[] HM_ChA_OpenTime = [];
    public double[] HM_ChA_CenterTime = [];
    public double[] HM_ChA_CloseTime = [];
}
