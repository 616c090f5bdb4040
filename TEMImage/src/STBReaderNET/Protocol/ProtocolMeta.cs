namespace STBReaderNET.Protocol;

/// <summary>General protocol lines; no value of this section is read by the program.</summary>
public class ProtocolMeta
{
}
