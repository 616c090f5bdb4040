using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Core.Views.Behaviors;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields;

/// <summary>
///     View for selecting HyperLiquid dexes.
/// </summary>
public partial class HyperLiquidDexSelectionView : UserControl
{
   
   /// <summary>
   ///     Initializes a new instance of the <see cref="HyperLiquidDexSelectionView" /> class.
   /// </summary>
   public HyperLiquidDexSelectionView()
   {
      // Loads the markup for the search box and checkbox list, whose bindings resolve against
      // DataContext.
      InitializeComponent();
   }
   
}
