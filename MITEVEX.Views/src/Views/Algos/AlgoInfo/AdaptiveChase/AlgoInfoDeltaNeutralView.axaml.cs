/*
 * A user control whose constructor only loads its paired XAML markup.
 */
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using VirtualGrid.Common;

namespace MITEVEX.Views.Views.Algos.AlgoInfo.AdaptiveChase
{
    public partial class AlgoInfoAdaptiveChaseView : UserControl
    { 
        public AlgoInfoAdaptiveChaseView()
        {
            // The control has no visual content until this XAML load runs.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
