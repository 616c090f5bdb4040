/*
 * Prepares an authenticator-app enrolment. It creates a random secret, turns it into a QR code
 * image URL and a manual entry key, and checks typed codes against that secret. Input flows from
 * RawOTPToken to OTPToken to UpdateOTPIsValid through reactive pipelines built in the constructor.
 * The reset flow later reads OTPKey and OTPToken.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.WebService.Models;
using Google.Authenticator;
using System.Reactive.Linq;
using System.Security.Cryptography;
using ReactiveUI.Binding.Generated;

namespace MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using ReactiveUI;

public partial class SetupAuthenticatorViewModel : ViewModelBase, IOTPProvider
{
    public string Title { get { return "Setup Authenticator"; } }
    public OTPType OTPType { get; } = OTPType.GA;

    public string OTPKey { get; set; }

    [ObservableProperty]
    public partial string OTPToken { get; set; }

    [ObservableProperty]
    public partial string RawOTPToken { get; set; }

    [ObservableProperty]
    public partial OperationFeedback GoogleFeedback { get; private set; } = new();

    [ObservableProperty]
    public partial bool IsCodeValid { get; set; } = false;

    public string GoogleQRCode { get; private set; }
    public string GoogleManualCode { get; private set; }

    private readonly TwoFactorAuthenticator _googleAuthenticator = new TwoFactorAuthenticator();

    public SetupAuthenticatorViewModel(string email)
    {
        //Setup and get the QR code
        OTPKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));

        var setupCode = _googleAuthenticator.GenerateSetupCode("Ixnoren", email, OTPKey, false, 3);
        this.GoogleQRCode = setupCode.QrCodeSetupImageUrl;
        this.GoogleManualCode = setupCode.ManualEntryKey;

        // Strips spaces and underscores, so a masked entry such as "123 45_" becomes "12345".
        var rawCode = this.WhenAnyValue(x => x.RawOTPToken)
                            .WhereNotNull()
                            .Select(x => x.Replace(" ", "").Replace("_", ""))
                            ;

        rawCode.BindTo(this, x => x.OTPToken);

        _ = this.WhenAnyValue(x => x.OTPToken)
                            .WhereNotNull()
                            .Where(x => x.Length == 6)
                            .Do((x) => UpdateOTPIsValid(x))
                            .Subscribe();


    }

    private void UpdateOTPIsValid(string code)
    {
        this.IsCodeValid = _googleAuthenticator.ValidateTwoFactorPIN(this.OTPKey, code, false);
        this.GoogleFeedback = new OperationFeedback() { IsSuccessful = this.IsCodeValid, Message = this.IsCodeValid ? "Valid" : "Invalid Code" };
        return;
    }

}
