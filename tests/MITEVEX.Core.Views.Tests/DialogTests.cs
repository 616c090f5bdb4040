/*
 * Tests the real dialog views in a headless Avalonia app. It covers an overlay host whose service
 * reaches a view model through a behavior, the host's teardown when it leaves the tree, and a
 * window dialog owned by a given window. Answers come from simulated mouse clicks on named
 * buttons. Each test then checks the returned task's result and that the dialog has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Core.Views.Services.Dialogs;
using MITEVEX.Core.Views.Views.Dialogs;

namespace MITEVEX.Core.Views.Tests;

public class DialogTests
{
    /// <summary>
    /// Clicks the centre of the one visible button with the given name. It runs the dispatcher
    /// first so the dialog's buttons exist and have bounds. Afterwards it runs the dispatcher
    /// several times so work posted by the click finishes before the test asserts.
    /// </summary>
    private static void Click(Window window, string buttonName)
    {
        Dispatcher.UIThread.RunJobs();
        // Filtering on effective visibility keeps hidden buttons with the same name out, and
        // Single throws if no button or more than one matches.
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == buttonName && b.IsEffectivelyVisible);
        // The centre is converted to window coordinates because the mouse events are sent to the
        // window.
        var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        for (var i = 0; i < 5; i++)
        {
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void Overlay_dialog_in_a_custom_window_returns_the_chosen_answer()
    {
        var viewModel = new ViewModelBase();
        var host = new OverlayDialogHost { Content = new TextBlock { Text = "page" } };
        // As the views do it: the behavior's target is the view model the host shows.
        var behavior = new InjectOverlayDialogServiceBehavior();
        // An empty Binding ties ServiceTarget to the host's DataContext, which it inherits from
        // the window, so the target is the view model.
        behavior.Bind(InjectServicesBehavior.ServiceTargetProperty, new Binding());
        Interaction.GetBehaviors(host).Add(behavior);
        var window = new CustomWindow { Content = host, Width = 600, Height = 400, DataContext = viewModel };
        window.Show();

        var overlay = viewModel.GetService<IOverlayDialogService>();
        // The service handed to the view model is the host itself.
        Assert.Same(host, overlay);
        var answer = overlay!.ShowMessage("Delete key", "Delete this key?", "Yes", "No", null);
        Dispatcher.UIThread.RunJobs();
        // Checks that the call did not fault before the dialog's content is inspected.
        Assert.Null(answer.Exception);
        Assert.True(host.IsDialogOpen);
        Assert.Contains("Delete this key?", window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

        Click(window, "NoButton");

        Assert.True(answer.IsCompleted);
        Assert.Equal(DialogResult.No, answer.Result);
        Assert.False(host.IsDialogOpen);
    }

    [AvaloniaFact]
    public void Leaving_the_visual_tree_closes_the_overlay_and_withdraws_the_service()
    {
        var viewModel = new ViewModelBase();
        var host = new OverlayDialogHost();
        Interaction.GetBehaviors(host).Add(new InjectOverlayDialogServiceBehavior { ServiceTarget = viewModel });
        var window = new CustomWindow { Content = host };
        window.Show();
        var answer = viewModel.GetService<IOverlayDialogService>()!.ShowMessage("Title", "Message", "OK");
        Dispatcher.UIThread.RunJobs();

        // Removing the host from the window takes it out of the visual tree.
        window.Content = null;
        Dispatcher.UIThread.RunJobs();

        Assert.True(answer.IsCompleted);
        // The pending answer completes with None, and the service is withdrawn from the view
        // model.
        Assert.Equal(DialogResult.None, answer.Result);
        Assert.Null(viewModel.GetService<IOverlayDialogService>());
    }

    [AvaloniaFact]
    public void Window_dialog_returns_the_answer_and_closes_its_window()
    {
        var owner = new Window();
        owner.Show();
        var service = new OwnedDialogService(owner);

        var answer = service.ShowDialog("Confirm", "Place the order?", "Yes", "No");
        Dispatcher.UIThread.RunJobs();
        // The dialog opens as a single CustomWindow owned by the owner window and titled with the
        // dialog's title.
        var dialogWindow = Assert.IsType<CustomWindow>(Assert.Single(owner.OwnedWindows));
        Assert.Equal("Confirm", dialogWindow.Title);
        Assert.Single(dialogWindow.GetVisualDescendants().OfType<GenericWindowDialogView>());

        Click(dialogWindow, "YesButton");

        Assert.True(answer.IsCompleted);
        Assert.Equal(DialogResult.Yes, answer.Result);
        // Answering closes the dialog window, so the owner has no owned windows left.
        Assert.Empty(owner.OwnedWindows);
    }

    private sealed class OwnedDialogService(Window owner) : GlobalWindowDialogService
    {
        /// <summary>
        /// Returning the test's window makes every dialog from this service open owned by that
        /// window.
        /// </summary>
        protected override Window? FindOwner() => owner;
    }
}
