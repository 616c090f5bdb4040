/*
 * User control whose layout and bindings all come from its XAML. The constructor only loads that
 * markup and adds no handlers or state, so any change in behaviour belongs in the XAML or in the
 * view model bound as its DataContext.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using LoadingIndicators.Avalonia;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.Views.Views;
using MITEVEX.Models.DTO;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.Billing;
using MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Watchlist;

namespace MITEVEX.Views.Views.Billing
{
    public partial class BillingPaymentsView : UserControl
    {
        public BillingPaymentsView()
        {
            // Named elements from the XAML can only be used after this call.
            InitializeComponent();

        }
    }
}
