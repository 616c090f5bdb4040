using System.Security.Cryptography;
using System.Text;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

// ReSharper disable once CheckNamespace
namespace MITEVEX.Engine.Exchanges.OKX;

public class OKXPrivateBosSocket : OKXBosSocketBase
{
    public override string WsUrlTest => "wss://wspap.okx.com/ws/v5/private?brokerId=9999";

    public override string WsUrlLive => "wss://ws.okx.com/ws/v5/private";

    public OKXPrivateBosSocket(ApiKey key, ILogger logger, Func<string, string, Task> messageProcessor, string name, string description,
                               IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) :
        base(key, logger, messageProcessor, name, description, exchangeServicePackage, sWFunnel) { }

    #region Channels

    /// <summary>
    /// The account channel pushes account information. Unlike the Get Balance API, data will only be pushed when events that lead to changes in account information take place.
    /// In cross margin mode, for example, data will be only pushed when trading occurs, but will not be pushed because other uPl changes.
    /// </summary>
    public async Task SubscribeToAccountChannel(SWSubscribeType subscribeType)
    {
        // Unlike positions and orders, this call passes null where they pass "ANY".
        await SubscribeToChannel("account", subscribeType, null, null, true);
    }

    /// <summary>
    /// Retrieve information on your positions. When the position status updates, the data will be pushed real-time.
    /// </summary>
    public async Task SubscribeToPositionsChannel(SWSubscribeType subscribeType)
    {
        await SubscribeToChannel("positions", subscribeType, null, "ANY", true);
    }

    /// <summary>
    /// Retrieve order information. Data will not be pushed when first subscribed to a channel. Data will only be pushed when an order is placed, amended, or canceled.
    /// </summary>
    public async Task SubscribeToOrdersChannel(SWSubscribeType subscribeType)
    {
        await SubscribeToChannel("orders", subscribeType, null, "ANY", true);
    }

    #endregion

    #region General

    /// <summary>
    /// This always returns true, so every instance signs in, including the business subclass.
    /// </summary>
    protected override bool NeedsAuthentication()
    {
        return true;
    }

    protected override Task<BosSocketRequestBase> GetAuthenticationRequest()
    {
        var args = new OKX_WebSocket_Login();

        args.ApiKey = Key.Id;
        // The passphrase is taken from the key's third entry.
        args.Passphrase = Key.ThirdEntry;
        // Converts milliseconds to whole seconds; for example, 12345678 ms becomes "12345". The
        // same string is sent as the timestamp and used in the signed text, so both must stay
        // identical.
        args.Timestamp = (TimeUtils.MillisecondsFromDateTimeUTC(SWDateTime.UTCNow) / 1000).ToString();
        // The signed text is timestamp, then "GET", then the verify path, joined with no
        // separators. Changing the order or casing gives a different signature.
        var _s = args.Timestamp + "GET" + "/users/self/verify";
        // The HMAC key is the UTF-8 bytes of the secret, and the using block disposes the hasher
        // once the hash is taken.
        using (var hmacsha256 = new HMACSHA256(Encoding.UTF8.GetBytes(Key.Secret)))
        {
            var s = hmacsha256.ComputeHash(Encoding.UTF8.GetBytes(_s));
            // The 32-byte SHA-256 digest becomes a 44-character Base64 string.
            args.Sign = Convert.ToBase64String(s);
        }

        return Task.FromResult<BosSocketRequestBase>(new OKX_WebSocket_Request_Base<OKX_WebSocket_Login>(BosSocketRequestType.Other)
        {
            Operation = "login",
            Arguments = { args }
        });
    }

    #endregion
}
