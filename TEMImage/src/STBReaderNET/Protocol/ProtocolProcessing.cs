namespace STBReaderNET.Protocol;

/// <summary>Processing constants of the instrument.</summary>
public class ProtocolProcessing
{
    public double UniStd;
}
