using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DynamicData;
using LoadingIndicators.Avalonia;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.Views.Views.Charts;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Watchlist;

namespace MITEVEX.Views.Views.CanvasCharts
{
    public partial class SpreadCandleChartView : UserControl
    {
        /// <summary>
        /// Spread candle chart control whose visuals are defined entirely in XAML. A same-named
        /// class exists in MITEVEX.Views.Views.BotsProto, so the using directives decide which one
        /// a reference resolves to.
        /// </summary>
        public SpreadCandleChartView()
        {
            // Must stay first so the controls declared in the markup exist before anything touches
            // them.
            InitializeComponent();
        }
    }
}
