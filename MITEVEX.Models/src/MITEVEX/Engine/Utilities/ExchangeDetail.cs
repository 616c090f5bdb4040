using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Utilities;

/// <summary>
/// What the key entry form of one exchange asks for: the names of its credential fields, whether it
/// has a test net, and which key details the exchange itself can report.
/// </summary>
public class ExchangeDetail
{
    public ExchangeDetail(ExchangeName name, string privateKeyName, string publicKeyName, string keyNameText,
        bool usesPrivateKey, bool usesThirdEntry, string thirdEntryText, bool hasTestNet,
        bool canGetEmailFromServer, bool canGetCreatedFromServer, bool canGetExpiryFromServer, bool canGetKeyNameFromServer)
    {
        Name = name;
        PrivateKeyName = privateKeyName;
        PublicKeyName = publicKeyName;
        KeyNameText = keyNameText;
        UsesPrivateKey = usesPrivateKey;
        UsesThirdEntry = usesThirdEntry;
        ThirdEntryText = thirdEntryText;
        HasTestNet = hasTestNet;
        CanGetEmailFromServer = canGetEmailFromServer;
        CanGetCreatedFromServer = canGetCreatedFromServer;
        CanGetExpiryFromServer = canGetExpiryFromServer;
        CanGetKeyNameFromServer = canGetKeyNameFromServer;
    }

    public ExchangeName Name { get; }
    public string PrivateKeyName { get; }
    public string PublicKeyName { get; }
    public string KeyNameText { get; }
    public bool UsesPrivateKey { get; }
    public bool UsesThirdEntry { get; }
    public string ThirdEntryText { get; }
    public bool HasTestNet { get; }
    public bool CanGetEmailFromServer { get; }
    public bool CanGetCreatedFromServer { get; }
    public bool CanGetExpiryFromServer { get; }
    public bool CanGetKeyNameFromServer { get; }
}
