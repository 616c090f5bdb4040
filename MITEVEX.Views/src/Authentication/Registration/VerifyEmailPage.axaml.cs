using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;

namespace MITEVEX.Views.Authentication.Registration;

/// <summary>
/// Displays the email verification code entry screen during the account registration process.
/// Contains the input field for the verification code and the option to resend the email.
/// </summary>
public partial class VerifyEmailPage:UserControl
{
    /// <summary>
    /// Provides designer-time data context for the <see cref="VerifyEmailPage"/>.
    /// This includes mock data for testing UI rendering in the Avalonia Designer.
    /// </summary>
    public new static readonly DesignData<VerifyEmailViewModel> DesignData;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static VerifyEmailPage() =>
        DesignData = VerifyEmailViewModel.DesignData;

    /// <summary>
    /// Initializes a new instance of the <see cref="VerifyEmailPage"/> class.
    /// </summary>
    public VerifyEmailPage() =>
        InitializeComponent();
}
