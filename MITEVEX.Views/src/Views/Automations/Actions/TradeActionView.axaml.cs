/*
 * Code-behind for an Avalonia user control that adds no behaviour beyond building its visual tree
 * from the paired markup. Any data or commands it shows must come from its markup or data context.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DynamicData;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Logging;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using MITEVEX.Core.ViewModels;
using CommunityToolkit.Mvvm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.ViewModels;
using MITEVEX.Core.Utilities;
using MITEVEX.Models;
using MITEVEX.TradingView;
using MITEVEX.Utilities;

namespace MITEVEX.Views.Views.Automations.Actions;

public partial class TradeActionView : UserControl
{

    public TradeActionView()
    {
        // Builds the child controls from the paired XAML. Any code added to this constructor that
        // touches those children must come after this call.
        InitializeComponent();

    }
}
