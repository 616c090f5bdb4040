/*
 * After loading its XAML, the control listens for DataContext changes. When the new context is a
 * document wrapping BotFatherProtoViewModel and that model's grid is a BotProtoGridView, the grid
 * is given this control's MainBorder. Any other DataContext is ignored.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using LoadingIndicators.Avalonia;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.Views.Views;
using MITEVEX.Models.DTO;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Watchlist;

namespace MITEVEX.Views.Views.Billing
{
    public partial class BotsProtoDocumentView : UserControl
    {
        public BotsProtoDocumentView()
        {
            InitializeComponent();

            // The handler is added in the constructor, so it runs on every DataContext change for
            // the life of the control, not just the first.
            DataContextChanged += (sender, e) =>
            {
                if (DataContext is Core.ViewModels.ViewModels.Documents.DocumentViewModel<ViewModels.ViewModels.BotsProto.BotFatherProtoViewModel> dataContext)
                {
                    // The type test is the only guard. If the grid is not a BotProtoGridView, no
                    // border is assigned and nothing is reported.
                    if (dataContext.Content.BotProtoGrid.DataGrid is BotProtoGridView grid)
                    {
                        // MainBorder is a XAML-named element and exists only because
                        // InitializeComponent has already run.
                        grid.DataGridBorder = MainBorder;
                    }
                }
            };
        }
    }
}
