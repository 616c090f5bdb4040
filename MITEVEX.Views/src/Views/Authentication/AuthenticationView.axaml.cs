/*
 * Code-behind for an Avalonia user control that holds no logic of its own; its constructor only
 * builds the control from markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using MITEVEX.Core.Views;
using System.Text.Json;
using Avalonia;
using System.Reactive.Linq;
using Avalonia.Media.Imaging;
using ReactiveUI;
using Avalonia.Interactivity;
using Avalonia.Collections;
using Avalonia.Controls.Templates;
using Avalonia.Threading;

namespace MITEVEX.Views.Views.Authentication;

public partial class AuthenticationView : UserControl
{

    public AuthenticationView()
    {
        // Loads the paired XAML markup into this control, so named children exist only after this
        // call.
        InitializeComponent();
    }

}
