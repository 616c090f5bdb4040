/*
 * Signs a user into the desk, shows the servers page and checks that one card appears per server,
 * ordered newest first, with the first card showing its server's URL.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Tests;
using MITEVEX.ViewModels.ViewModels.Servers;
using MITEVEX.Views.Views.Servers;

namespace MITEVEX.Views.Tests;

public class ServersViewTests
{
    [AvaloniaFact]
    public async Task Servers_page_shows_a_card_for_each_of_the_users_servers_newest_first()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        using var page = new ServersViewModel(new ServerManager(), desk.Get<ICredentialsManager>(), Stub<INewDelhiStatusClient>.Create(),
            desk.Get<ISubWay>(), dialogs: desk.Dialogs);
        page.Start();

        // Shown in a window, the page's behavior starts monitoring, which loads the inventory.
        var window = new Window { Content = new ServersView { DataContext = page }, Width = 1200, Height = 900 };
        window.Show();
        // Waits for both servers to load before the tree is read; RunJobs then lets the page
        // create the cards for them.
        await Desk.Until(() => page.Servers.Count == 2);
        Dispatcher.UIThread.RunJobs();

        var cards = window.GetVisualDescendants().OfType<ServerCardView>().ToList();
        // Frankfurt before Tokyo is the expected newest-first order; each card's data context is
        // read as its server's card view model.
        Assert.Equal(["Frankfurt", "Tokyo"], cards.Select(card => ((ServerCardViewModel)card.DataContext!).Server.Name));
        Assert.Contains("https://frankfurt.example", cards[0].GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }
}
