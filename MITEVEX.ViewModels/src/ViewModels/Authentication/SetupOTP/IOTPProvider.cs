/*
 * Describes an OTP provider by title and type, with a settable key and token.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;

public interface IOTPProvider
{
    string Title { get; }
    string OTPKey { get; set; }
    string OTPToken { get; set; }
    OTPType OTPType { get; }
}
