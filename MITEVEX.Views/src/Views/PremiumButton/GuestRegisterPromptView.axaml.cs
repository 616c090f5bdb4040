using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels;

namespace MITEVEX.Views.Views.PremiumButton;

public partial class GuestRegisterPromptView : UserControl
{
    public GuestRegisterPromptView()
    {
        // Loads the XAML, whose bindings expect the PremiumButtonViewModel DataContext it inherits.
        InitializeComponent();
    }
}
