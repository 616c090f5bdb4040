namespace STBReaderNET.Protocol;

/// <summary>Instrument name and the data factors and gate time shifts per moment.</summary>
public class ProtocolInstrumentInfo
{
    public string InstrumentType = string.Empty;
    public double LM_DataFactor;
    public double HM_DataFactor;
    public double LM_GateTimeShift;
    public double HM_GateTimeShift;
}
