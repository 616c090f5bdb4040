/*
 * Code-behind for a user control that adds no state or behaviour of its own; its constructor only
 * loads the control's markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Views;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class ApiKeyTableHeaderView : UserControl
{
    public ApiKeyTableHeaderView()
    {
        // Builds the control's content from its paired XAML, so named children exist only after
        // this call.
        this.InitializeComponent();
    }
}
