// Stand-in for the GoogleAuthenticator package (namespace Google.Authenticator), which no registry
// here serves. It keeps the members the program calls and hands the work on to the served
// packages: Otp.NET computes and checks the time-based codes (RFC 6238: HMAC-SHA1, 30 s, 6 digits),
// QRCoder draws the QR code an authenticator app scans.
using System.Text;
using OtpNet;
using QRCoder;

namespace Google.Authenticator;

/// <summary>
/// What an authenticator app needs to add an account: the key to type in and a QR code to scan.
/// </summary>
public class SetupCode
{
    public SetupCode(string account, string manualEntryKey, string qrCodeSetupImageUrl)
    {
        Account = account;
        ManualEntryKey = manualEntryKey;
        QrCodeSetupImageUrl = qrCodeSetupImageUrl;
    }

    public string Account { get; }

    /// <summary>
    /// The secret in base32, as authenticator apps take it.
    /// </summary>
    public string ManualEntryKey { get; }

    /// <summary>
    /// A PNG data URL of the QR code of the otpauth:// address.
    /// </summary>
    public string QrCodeSetupImageUrl { get; }
}

public class TwoFactorAuthenticator
{
    /// <summary>
    /// Codes from one step (30 s) before or after the current one are still accepted, for clock
    /// drift and typing time.
    /// </summary>
    private static readonly VerificationWindow Window = new(previous: 1, future: 1);

    public SetupCode GenerateSetupCode(string issuer, string accountTitleNoSpaces, string accountSecretKey, bool secretIsBase32, int qrPixelsPerModule)
    {
        var key = Base32Encoding.ToString(GetKey(accountSecretKey, secretIsBase32)).TrimEnd('=');
        var account = accountTitleNoSpaces.Replace(" ", "");
        var address = $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}" +
                      $"?secret={key}&issuer={Uri.EscapeDataString(issuer)}";

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(address, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(qrPixelsPerModule);
        return new SetupCode(account, key, "data:image/png;base64," + Convert.ToBase64String(png));
    }

    public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient, bool secretIsBase32)
    {
        var totp = new Totp(GetKey(accountSecretKey, secretIsBase32));
        return totp.VerifyTotp(twoFactorCodeFromClient.Trim(), out _, Window);
    }

    private static byte[] GetKey(string secret, bool secretIsBase32) =>
        secretIsBase32 ? Base32Encoding.ToBytes(secret) : Encoding.UTF8.GetBytes(secret);
}
