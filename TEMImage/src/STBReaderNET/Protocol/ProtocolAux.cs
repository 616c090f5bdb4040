namespace STBReaderNET.Protocol;

/// <summary>Positions of the GPS antennas relative to the instrument frame, in metres.</summary>
public class ProtocolAux
{
    public ProtocolVector GPS0_XYZPos;
    public ProtocolVector GPS1_XYZPos;
}
