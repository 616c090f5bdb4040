namespace MITEVEX.Views.Views.Billing.PaymentViews {
    using Avalonia.Controls;

    public partial class ViewPaymentView : UserControl {

        public ViewPaymentView() {
            InitializeComponent(true);
        }
    }
}
