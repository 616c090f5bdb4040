using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.WalletTransfers
{
    /// <summary>
    /// Name must match the x:Class in the markup.
    /// </summary>
    public class InternalTransferView : UserControl
    {
        public InternalTransferView()
        {
            // Loads the markup; without this call the control stays empty.
            InitializeComponent(true);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
