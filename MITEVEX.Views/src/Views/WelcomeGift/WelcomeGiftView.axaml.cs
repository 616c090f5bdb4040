/*
 * Avalonia user control code-behind; its constructor only loads the layout defined in markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;

namespace MITEVEX.Views.Views.WelcomeGift
{
    public partial class WelcomeGiftView : UserControl
    {
        public WelcomeGiftView()
        {
            // Named controls from the markup exist only after this call.
            InitializeComponent();
        }
    }
}
