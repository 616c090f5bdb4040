using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;

namespace MITEVEX.Views.Authentication.Registration;

/// <summary>
/// Represents the view responsible for displaying the Terms of Service and End User Service Agreement
/// during the account registration process. Handles the layout and content rendering for the legal terms page.
/// </summary>
public partial class EndUserServicesAgreementPage:UserControl
{   
    /// <summary>
    /// Provides designer-time data context for the <see cref="EndUserServicesAgreementPage"/>.
    /// This includes mock data for testing UI rendering in the Avalonia Designer.
    /// </summary>
    public new static readonly DesignData<EndUserServicesAgreementViewModel> DesignData;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static EndUserServicesAgreementPage() =>
        DesignData = EndUserServicesAgreementViewModel.DesignData;

    /// <summary>
    /// Initializes a new instance of the <see cref="EndUserServicesAgreementPage"/> class.
    /// </summary>
    public EndUserServicesAgreementPage() =>
        InitializeComponent();
}
