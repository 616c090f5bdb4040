/*
 * Code-behind for an Avalonia user control; its constructor only loads the control's XAML layout.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data;
using Avalonia.Layout;
using MITEVEX.Core.Views.Behaviors;

namespace MITEVEX.Views.Views.KeyFileManager
{
    public partial class KeyFileOpenView : UserControl
    {
        public KeyFileOpenView()
        {
            // Loads the XAML; named child controls exist only after this call.
            InitializeComponent();
        }
    }
}
