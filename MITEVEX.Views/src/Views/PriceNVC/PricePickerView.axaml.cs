/*
 * Avalonia user control whose content is built from its XAML markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.PriceNVC;

public partial class PricePickerView : UserControl {
    public PricePickerView()
    { 
// Without this load in the constructor, the control has no content.
AvaloniaXamlLoader.Load(this); 
}
}
