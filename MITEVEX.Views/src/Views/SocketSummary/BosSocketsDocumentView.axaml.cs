/*
 * Avalonia user control whose layout is declared entirely in its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.SocketSummary;

public partial class BosSocketsDocumentView : UserControl
{
    public BosSocketsDocumentView()
    {
        // Builds the controls declared in the paired .axaml file.
        InitializeComponent();
    }
}
