namespace STBReaderNET.Protocol;

/// <summary>Raw gate definition lines; no value of this section is read by the program.</summary>
public class ProtocolGate
{
}
