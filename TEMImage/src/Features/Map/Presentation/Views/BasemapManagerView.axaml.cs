/*
 * Hosts a window for managing basemap providers, driven by a BasemapManagerViewModel set as its
 * DataContext. The constructor attaches native taskbar styles before InitializeComponent, and that
 * registration is disposed when the window closes. When sized against an owner's screen, it reads
 * its desired width and height from application resources and throws if either is missing.
 * Pressing a provider row or opening its context menu selects that row's provider, and the menu's
 * tagged items are bound to view model commands for it.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using TEMImage.Features.Map.Presentation.ViewModels;
using TEMImage.Lang;
using TEMImage.Shared.UI.Windowing;
using TEMImage.Shared.UI.WIndowSizing;

namespace TEMImage.Features.Map.Presentation.Views;

public partial class BasemapManagerView : Window, IPreShowScreenConstrainable
{
  private const string DesiredWidthResourceKey = "Window.Width.Medium";
  private const string DesiredHeightResourceKey = "Window.Height.Small";
  private readonly IDisposable? _nativeWindowStylesRegistration;

  public BasemapManagerView()
  {
    _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
    InitializeComponent();
  }

  public BasemapManagerView(BasemapManagerViewModel viewModel) : this()
  {
    DataContext = viewModel;

    // When the view model raises CloseRequested, the window is closed through WindowChrome.
    viewModel.CloseRequested += (_, _) =>
    {
      WindowChrome.Close(this);
    };
  }

  protected override void OnOpened(EventArgs e)
  {
    base.OnOpened(e);
    WindowChrome.EnsureModalAttention(this);
  }

  public void ConstrainToOwnerScreen(Window owner)
  {
    var desiredWidth = GetDimensionResource(DesiredWidthResourceKey);
    var desiredHeight = GetDimensionResource(DesiredHeightResourceKey);
    this.ConstrainToScreen(desiredWidth, desiredHeight, owner);
  }

  private static double GetDimensionResource(string resourceKey)
  {
    // The resource must be a double: an integer or string resource, a missing key or no current
    // application all throw.
    return Application.Current?.FindResource(resourceKey) is double resource
      ? resource
      : throw new InvalidOperationException($"Missing window dimension resource: {resourceKey}");
  }

  protected override void OnClosed(EventArgs e)
  {
    // Releases the taskbar style registration made in the constructor before base closing logic
    // runs.
    _nativeWindowStylesRegistration?.Dispose();
    base.OnClosed(e);
  }

  private void ProviderRow_OnPointerPressed(object? sender, PointerPressedEventArgs e)
  {
    if (DataContext is not BasemapManagerViewModel viewModel)
    {
      return;
    }

    // Only a control whose DataContext is a provider editor view model changes the selection;
    // other senders are ignored.
    if (sender is not Control { DataContext: BasemapProviderEditorViewModel provider })
    {
      return;
    }

    viewModel.SelectedProvider = provider;
  }

  private void ProviderContextMenu_OnOpened(object? sender, RoutedEventArgs e)
  {
    if (sender is not ContextMenu { DataContext: BasemapProviderEditorViewModel provider } contextMenu)
    {
      return;
    }

    if (DataContext is not BasemapManagerViewModel viewModel)
    {
      return;
    }

    // The provider is selected first, so the menu acts on the row it was opened from.
    viewModel.SelectedProvider = provider;

    foreach (var menuItem in contextMenu.Items.OfType<MenuItem>())
    {
      // Items are matched by their string Tag; items with any other tag, or none, keep their
      // existing command.
      switch (menuItem.Tag as string)
      {
        case "AddProviderToCurrentProject":
          menuItem.Command = viewModel.AddProviderToCurrentProjectCommand;
          menuItem.CommandParameter = provider;
          break;
        case "SetDefaultProvider":
          menuItem.Command = viewModel.SetDefaultProviderCommand;
          menuItem.CommandParameter = provider;
          break;
      }
    }
  }
}
