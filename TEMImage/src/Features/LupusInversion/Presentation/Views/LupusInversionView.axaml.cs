using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using System;
using TEMImage.Features.LupusInversion.Presentation.ViewModels;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.WIndowSizing;

namespace TEMImage.Features.LupusInversion.Presentation.Views
{
    /// <summary>
    /// Native Avalonia Lupus inversion setup window: a line/section selection list on the
    /// left, the inversion settings (constraint mode, moment and the collapsible detailed
    /// settings groups) on the right, and the inversion name with Cancel/Run actions in the footer.
    /// </summary>
    public partial class LupusInversionView : Avalonia.Controls.Window, IPreShowScreenConstrainable
    {
        private const string DesiredWidthResourceKey = "Lupus.Window.Width";
        private const string DesiredHeightResourceKey = "Lupus.Window.Height";

        public LupusInversionView(LupusInversionViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.RequestClose += OnVmRequestClose;

            // Implement the "select many" listbox toggle ourselves: a plain click toggles the
            // clicked item without clearing earlier selections.
            var lines = this.FindControl<ListBox>("LinesListBox");
            // Tunnel routing with handledEventsToo lets this handler see the press before
            // ListBoxItem handles it, so the native selection never runs for plain clicks.
            lines?.AddHandler(
                InputElement.PointerPressedEvent,
                LinesListBox_OnPointerPressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
        }

        public void ConstrainToOwnerScreen(Window owner)
        {
            double desiredWidth = GetDimensionResource(DesiredWidthResourceKey);
            double desiredHeight = GetDimensionResource(DesiredHeightResourceKey);
            // Fall back to the primary screen when the owner's screen cannot be found; with no
            // screen at all, use the desired size unclamped.
            var screen = owner.Screens?.ScreenFromWindow(owner) ?? owner.Screens?.Primary;
            if (screen == null)
            {
                Width = desiredWidth;
                Height = desiredHeight;
                return;
            }
            // WorkingArea is in physical pixels while Width is in device-independent units, so
            // divide by Scaling; e.g. a 1920 px wide area at 1.5 scaling allows at most 1280.
            Width = Math.Min(desiredWidth, screen.WorkingArea.Width / screen.Scaling);
            Height = Math.Min(desiredHeight, screen.WorkingArea.Height / screen.Scaling);
        }

        private double GetDimensionResource(string resourceKey)
        {
            if (this.FindResource(resourceKey) is double value)
                return value;

            // The dimensions come from Window.Resources; a missing or non-double key is a setup
            // fault, so fail loudly.
            throw new InvalidOperationException($"Missing window dimension resource: {resourceKey}");
        }

        private void OnVmRequestClose()
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribe and detach on close so the view model does not keep this window alive or
            // keep raising close requests on it.
            if (DataContext is LupusInversionViewModel vm)
            {
                vm.RequestClose -= OnVmRequestClose;
                vm.DetachFromSettings();
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Non-modal multi-select toggle: a plain left click on an item selects it if it was not
        /// selected and deselects it if it was, keeping the other selections. Presses with
        /// modifier keys are left to the native list.
        /// </summary>
        private void LinesListBox_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not ListBox list)
                return;
            if (!e.GetCurrentPoint(list).Properties.IsLeftButtonPressed)
                return;
            // Only plain presses take this path. Ctrl/Shift presses are reserved for the
            // native list's own range/extend behavior and are left untouched.
            if (e.KeyModifiers != KeyModifiers.None)
                return;
            if (e.Source is not Avalonia.Visual visual)
                return;
            // The press source is usually a template part (text block, border) inside the item, so
            // walk up to the ListBoxItem; presses outside any item fall through untouched.
            ListBoxItem? container = visual.FindAncestorOfType<Avalonia.Controls.ListBoxItem>();
            if (container?.IsSelected == true)
            {
                // Toggle-off of an already-selected item. Handled here because our
                // PointerPressed tunnel handler runs before the ListBox tap machinery, so a later
                // native gesture would otherwise re-add the item on release.
                container.IsSelected = false;
                e.Handled = true;
                // SelectedItems is also bound to SelectedSections, so the explicit removal keeps
                // the view model list in step even if the binding already did it; the Contains
                // check avoids a second remove.
                if (DataContext is LupusInversionViewModel vmUndo
                    && vmUndo.SelectedSections.Contains(container.DataContext as PlotSection))
                {
                    vmUndo.SelectedSections.Remove(container.DataContext as PlotSection);
                }
            }
            else if (container != null)
            {
                container.IsSelected = true;
                e.Handled = true;
                // The Contains guard keeps a section from being added twice when the SelectedItems
                // binding has already added it.
                if (DataContext is LupusInversionViewModel vm
                    && vm.SelectedSections.Contains(container.DataContext as PlotSection) == false)
                {
                    vm.SelectedSections.Add(container.DataContext as PlotSection);
                }
            }
        }
    }
}
