/*
 * Avalonia user control code-behind whose constructor only loads the layout declared in its
 * markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class SWExchangeLoadStateCellView : UserControl
{
   public SWExchangeLoadStateCellView()
   {
      // Named child controls from the markup are not reachable until this call has run.
      InitializeComponent();
   }
}
