using System.Collections.ObjectModel;

namespace STBReaderNET.Protocol;

/// <summary>
/// The notes the protocol reader leaves while parsing a header: lines it did not know or could not
/// read, each with its line number.
/// </summary>
public class ProtocolMessageCollection : Collection<string>
{
}
