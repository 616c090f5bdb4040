using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Authentication.Registration
{
    public class EndUserServicesAgreementView : UserControl
    {
        public EndUserServicesAgreementView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips loading the markup, so the view stays empty.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
        }
    }
}
