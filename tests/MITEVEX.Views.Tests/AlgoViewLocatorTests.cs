using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BriveZa;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.Views.Views.Automations;
using MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

namespace MITEVEX.Views.Tests;

public class AlgoViewLocatorTests
{
    /// <summary>
    /// The trade ticket shows the chosen algo's ticket, and the automation list each automation, through the
    /// program's view locator registered as a data template, as App.axaml registers it.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(typeof(TimeSliceTicketViewModel), typeof(TimeSliceTicketView))]
    [InlineData(typeof(AutomationViewModel), typeof(AutomationView))]
    public void An_algo_ticket_and_an_automation_show_in_their_views(Type viewModelType, Type viewType)
    {
        // Only the runtime type picks the view, so the view model's services are not needed.
        var viewModel = RuntimeHelpers.GetUninitializedObject(viewModelType);
        var window = new Window { Width = 900, Height = 700 };
        window.DataTemplates.Add(BriveZa.ViewLocator.Instance);
        window.Content = viewModel;
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var view = window.Presenter?.Child;
        Assert.IsType(viewType, view);
        Assert.Same(viewModel, view!.DataContext);
    }
}
