/*
 * Shows inversion status bound to a view model: the window closes on the model's close request,
 * caps its size to the owner's screen, and on close unsubscribes and disposes the model.
 */
using System;
using Avalonia.Controls;
using TEMImage.Features.LupusInversion.Presentation.ViewModels;
using TEMImage.Shared.UI.WIndowSizing;

namespace TEMImage.Features.LupusInversion.Presentation.Views;
public partial class InversionStatusView : Window,
    IPreShowScreenConstrainable
{
    private const string DesiredWidthResourceKey = "Window.Width.Wide";
    private const string DesiredHeightResourceKey = "Lupus.Window.Height";
    private readonly InversionStatusViewModel _viewModel;
    public InversionStatusView(InversionStatusViewModel inversionStatusViewModel)
    {
        _viewModel = inversionStatusViewModel;
        DataContext = _viewModel;
        InitializeComponent();
        // This subscription is removed again in OnClosed.
        _viewModel.RequestClose += OnRequestClose;
    }
    public void ConstrainToOwnerScreen(
        Avalonia.Controls.Window owner)
    {
        double desiredWidth =
            GetDimensionResource(DesiredWidthResourceKey);
        double desiredHeight =
            GetDimensionResource(DesiredHeightResourceKey);

        // Uses the primary screen if the owner's screen is unresolved; with neither, the desired
        // size applies unclamped.
        Avalonia.Platform.Screen? screen =
            owner.Screens?.ScreenFromWindow(owner)
            ?? owner.Screens?.Primary;

        if (screen is null)
        {
            Width = desiredWidth;
            Height = desiredHeight;
            return;
        }

        // WorkingArea is in device pixels, so dividing by Scaling converts it to window units;
        // e.g. 1920 at 1.5 scaling caps the width at 1280.
        Width = Math.Min(
            desiredWidth,
            screen.WorkingArea.Width / screen.Scaling);

        Height = Math.Min(
            desiredHeight,
            screen.WorkingArea.Height / screen.Scaling);
    }

    private double GetDimensionResource(
        string resourceKey)
    {
        // A missing key or a value that is not a double throws.
        if (this.FindResource(resourceKey) is double value)
            return value;

        throw new InvalidOperationException(
            "Missing window dimension resource: "
            + resourceKey);
    }

    private void OnRequestClose(
        object? sender,
        EventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing keeps the view model from referencing the closed window.
        _viewModel.RequestClose -= OnRequestClose;
        _viewModel.Dispose();
        base.OnClosed(e);
    }
}
