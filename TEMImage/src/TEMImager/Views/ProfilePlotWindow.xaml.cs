/*
 * Loads one saved profile's inversion results and draws them as a model section with a colorbar.
 * On load it fetches the profile record from the database service, deserializes its JSON into a
 * cached payload, and RenderUsingService rebuilds one InversionModel per sounding from that
 * payload on each call before handing them to the model plot service. Bar width, smoothing,
 * datafit axis and manual axis limits are per-window copies taken from user settings at
 * construction. DOI mask, colormap and range are read from shared settings and changed only
 * through PlotDisplaySettingsBus, whose SettingsChanged event triggers a redraw or recolor here.
 * Mouse movement maps the cursor to a profile distance and sends the nearest sounding's longitude
 * and latitude to an owning VisualizationWindow.
 */
using MaxRev.Gdal.Core;
using OxyPlot.SkiaSharp.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TEMImager.Helper;
using TEMImager.Services;

namespace TEMImager.Views
{
    public partial class ProfilePlotWindow : Window
    {
        private readonly TEMDataBaseService _db;
        private readonly string _profileName;
        private readonly PlottingService _plottingService;

        /// <summary>
        /// Null until LoadAndRenderAsync parses a record, and reset to null when parsing throws;
        /// RenderUsingService draws nothing while it is null or has no UTMx values.
        /// </summary>
        private TEMDataBaseService.ProfileDataPayload? _payload;

        private readonly TEMModelPlotService _modelPlotService;
        /// <summary>
        /// While true, CreateLocalRenderSettings passes no manual model axis, so the plot service
        /// fits the y-axis itself.
        /// </summary>
        private bool _autoYAxis;
        private int _modelBarWidth;
        private bool _showDatafitAxis;
        private bool _useVerticalSmoothing;
        /// <summary>
        /// Set only by the settings dialog and cleared to null whenever the axes are reset or the
        /// vertical mode changes.
        /// </summary>
        private AxisSettings? _manualAxisSettings;
        private AxisSettings _datafitAxisSettings;

        public ProfilePlotWindow(TEMDataBaseService db, string profileName)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _profileName = profileName ?? string.Empty;
            _modelPlotService = new TEMModelPlotService(new TEMProjectService(_db));
            _plottingService = new PlottingService();
            _autoYAxis = true;
            var userModelBarSettings = UserSettings.Instance.ModelBarSettings;
            _modelBarWidth = userModelBarSettings.ModelBarWidth;
            _showDatafitAxis = userModelBarSettings.ShowdatafitAixs;
            _useVerticalSmoothing = userModelBarSettings.UseVerticalSmoothing;
            // Cloned so edits made in this window never write into the shared user settings
            // object.
            _datafitAxisSettings = CloneAxisSettings(userModelBarSettings.DatafitaxisSettings);

            InitializeComponent();
            // Must follow InitializeComponent because it reads ModelPlot.ContextMenu.
            RefreshModelPlotContextMenuState();
            // SettingsChanged is a static event, so ProfilePlotWindow_Closed removes this handler
            // to stop the bus from holding the closed window.
            PlotDisplaySettingsBus.SettingsChanged += OnPlotDisplaySettingsChanged;
            Closed += ProfilePlotWindow_Closed;

            TitleText.Text = "Profile: " + _profileName;
            // Loading waits for Loaded so the plot controls exist and IsLoaded is true before the
            // first render; ConfigureAwait(true) keeps the continuation on the UI thread that owns
            // StatusText and the plots.
            Loaded += async (_, __) =>
            {
                await LoadAndRenderAsync().ConfigureAwait(true);
            };
            ModelPlot.MouseMove += ModelPlot_MouseMove;

        }
        private void ProfilePlotWindow_Closed(object? sender, EventArgs e)
        {
            PlotDisplaySettingsBus.SettingsChanged -= OnPlotDisplaySettingsChanged;
            Closed -= ProfilePlotWindow_Closed;
        }

        private void OnPlotDisplaySettingsChanged(object? sender, PlotDisplaySettingsChangedEventArgs e)
        {
            // The bus may raise the event on another thread, so the call is re-queued on the UI
            // thread and this invocation returns.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(new Action(() => OnPlotDisplaySettingsChanged(sender, e)));
                return;
            }

            // DOI changes need a full re-render because the mask is drawn with the models, and the
            // menu checkmarks are refreshed to the new shared values; returning here is enough
            // even if colormap also changed, since the render reapplies the color scale.
            if ((e.ChangeKind & (PlotDisplaySettingsChangeKind.DoiMaskVisibility | PlotDisplaySettingsChangeKind.DoiMaskOpacity)) != 0)
            {
                RefreshModelPlotContextMenuState();
                RenderUsingService();
                return;
            }

            // Colormap or range changes only recolor the existing plots; no models are rebuilt.
            if ((e.ChangeKind & (PlotDisplaySettingsChangeKind.Colormap | PlotDisplaySettingsChangeKind.Range)) != 0)
            {
                _plottingService.ApplyColorScale(ModelPlot, ColorbarPlot, PlottingAxisHelper.GenerateMajorLabelValues);
            }
        }

        /// <summary>
        /// Copies only these five properties, so later edits to either object do not affect the
        /// other.
        /// </summary>
        private static AxisSettings CloneAxisSettings(AxisSettings axisSettings)
        {
            return new AxisSettings
            {
                XAxisMin = axisSettings.XAxisMin,
                XAxisMax = axisSettings.XAxisMax,
                YAxisMin = axisSettings.YAxisMin,
                YAxisMax = axisSettings.YAxisMax,
                UseManualYAxis = axisSettings.UseManualYAxis
            };
        }

        /// <summary>
        /// Mixes this window's values with the shared DOI values, which are read fresh on every
        /// render. A manual model axis is passed only when auto y is off and a manual setting
        /// exists; otherwise null. Both axis objects are cloned so the plot service cannot change
        /// window state.
        /// </summary>
        private TEMModelPlotService.ModelPlotRenderSettings CreateLocalRenderSettings()
        {
            var shared = UserSettings.Instance.ModelBarSettings;
            return new TEMModelPlotService.ModelPlotRenderSettings
            {
                ModelBarWidth = _modelBarWidth,
                ShowDatafitAxis = _showDatafitAxis,
                UseVerticalSmoothing = _useVerticalSmoothing,
                ShowDoiMask = shared.ShowDoiMask,
                DoiMaskOpacityPercent = shared.DoiMaskOpacityPercent,
                DatafitAxisSettings = CloneAxisSettings(_datafitAxisSettings),
                ManualModelAxisSettings = (_autoYAxis || _manualAxisSettings is null)
                    ? null
                    : CloneAxisSettings(_manualAxisSettings)
            };
        }

        private async Task LoadAndRenderAsync()
        {
            // Only the first matching record is used; no record or blank ProfileData leaves
            // _payload unchanged, and JSON that throws sets it to null.
            var profiles = await _db.GetProfilesJsonAsync(_profileName).ConfigureAwait(true);
            var rec = profiles.FirstOrDefault();
            if (rec != null && !string.IsNullOrWhiteSpace(rec.ProfileData))
            {
                try
                {
                    _payload = JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(rec.ProfileData);
                }
                catch
                {
                    _payload = null;
                }
            }

            // The sounding count is the UTMx length; for example 12 entries shows "12 sounding
            // loaded" and renders, while zero shows the not-found message and skips rendering.
            var count = _payload?.UTMx?.Length ?? 0;
            StatusText.Text = count > 0 ? $"{count} sounding loaded" : "No Soundings found";

            if (count > 0)
            {
                RenderUsingService();
            }
        }

        private void RenderUsingService()
        {
            if (_payload == null || _payload.UTMx == null || _payload.UTMx.Length == 0)
            {
                return;
            }

            int n = _payload.UTMx.Length;
            double[] utmx = _payload.UTMx;
            // Missing UTMy becomes n zeros so utmy[i] stays indexable; missing elevation and
            // residual arrays become empty and fall back to 0.0 per sounding below.
            double[] utmy = _payload.UTMy ?? new double[n];
            double[] utmz = _payload.UTMz ?? Array.Empty<double>();
            double[] resids = _payload.DataResidual ?? Array.Empty<double>();
            double[] dist = _payload.Distance;
            double?[] doi = _payload.DOI!;

            var result = _payload?.Resistivity ?? new List<double[]>();
            var thk = _payload?.Thickness ?? new List<double[]>();

            var models = new List<InversionModel>(n);
            // Sounding i takes index i of the resistivity and thickness lists when present, else
            // empty arrays; with no Distance array the index itself is the x position, so sounding
            // 3 sits at 3, and DOI is null past the end of its array.
            for (int i = 0; i < n; i++)
            {
                double[] rho_i = i < result!.Count ? (result[i] ?? Array.Empty<double>()) : Array.Empty<double>();
                double[] thk_i = i < thk!.Count ? (thk[i] ?? Array.Empty<double>()) : Array.Empty<double>();

                double zval = i < utmz.Length ? utmz[i] : 0.0;
                double resv = i < resids.Length ? resids[i] : 0.0;
                double dval = (dist != null && i < dist.Length) ? dist[i] : i;

                double? doi_val = null;
                if (doi != null && i < doi.Length) doi_val = doi[i];

                models.Add(new InversionModel
                {
                    InversionName = _profileName,
                    LineNumber = 0,
                    AverageDataID = 0,
                    UTMx = utmx[i],
                    UTMy = utmy[i],
                    UTMz = zval,
                    DOI = doi_val,
                    DataFit = resv,
                    Resistivity = rho_i,
                    Thickness = thk_i,
                    ProfileLocalDistance = dval
                });
            }

            // "Both" takes priority over "Interpolated", and any other state renders "1D"; the
            // Both choice is also passed as a separate flag below.
            string graphType =
                (ModeBoth.IsChecked == true) ? "Both" :
                (ModeInterpolated.IsChecked == true) ? "Interpolated" :
                "1D";

            bool yAxisIsDepth = AsDepth.IsChecked == true;

            _modelPlotService.PlotArbitraryModels(
                models,
                ModelPlot,
                ColorbarPlot,
                TitleText,
                yAxisIsDepth,
                graphType,
                PlottingAxisHelper.GenerateMajorLabelValues,
                _autoYAxis,
                graphType.Equals("Both", StringComparison.OrdinalIgnoreCase),
                CreateLocalRenderSettings()
            );

            // Applied after plotting so the freshly drawn series take the current colormap and
            // range.
            _plottingService.ApplyColorScale(ModelPlot, ColorbarPlot, PlottingAxisHelper.GenerateMajorLabelValues);
            TEMModelPlotService.SetModelPlotView(ModelPlot);
        }

        // radio buttons handlers
        private void DisplayMode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still being applied, before the payload exists,
            // so rendering waits until the window is loaded.
            if (!IsLoaded)
            {
                return;
            }

            RenderUsingService();
        }

        private void VerticalMode_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            // Switching between depth and elevation makes manual y limits meaningless, so they are
            // dropped and auto y restored.
            _autoYAxis = true;
            _manualAxisSettings = null;
            RenderUsingService();
        }

        private void ResetAxesBtn_Click(object? sender, RoutedEventArgs e)
        {
            _autoYAxis = true;
            _manualAxisSettings = null;
            RenderUsingService();
        }

        private void ModelPlot_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            RefreshModelPlotContextMenuState();
        }

        private void ModelPlot_ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            RefreshModelPlotContextMenuState();
        }

        private void RefreshModelPlotContextMenuState()
        {
            if (ModelPlot.ContextMenu is { } modelPlotContextMenu)
            {
                UpdateModelPlotContextMenuItems(modelPlotContextMenu);
            }
        }

        private void UpdateModelPlotContextMenuItems(System.Windows.Controls.ContextMenu menu)
        {
            var userSettings = UserSettings.Instance;

            // Items are matched by name among the top-level menu items only; a missing item is
            // silently skipped.
            var doiMaskMenuItem = menu.Items.OfType<System.Windows.Controls.MenuItem>()
                .FirstOrDefault(mi => mi.Name == "ProfileDoiMaskMenuItem");
            if (doiMaskMenuItem is not null)
            {
                doiMaskMenuItem.IsCheckable = true;
                doiMaskMenuItem.IsChecked = userSettings.ModelBarSettings.ShowDoiMask;
            }

            var doiOpacityMenuItem = menu.Items.OfType<System.Windows.Controls.MenuItem>()
                .FirstOrDefault(mi => mi.Name == "ProfileDoiOpacityMenuItem");
            if (doiOpacityMenuItem is not null)
            {
                // An opacity item is checked only when its Tag parses to the current shared
                // percent; items with unparsable tags stay unchecked.
                foreach (var item in doiOpacityMenuItem.Items.OfType<System.Windows.Controls.MenuItem>())
                {
                    item.IsCheckable = true;
                    item.IsChecked = TryGetDoiOpacityPercent(item.Tag, out var opacityPercent)
                        && opacityPercent == userSettings.ModelBarSettings.DoiMaskOpacityPercent;
                }
            }
        }

        private void ModelPlotSetting_Click(object sender, RoutedEventArgs e)
        {
            TEMModelPlotService.SetModelPlotView(ModelPlot);
            var dlg = new ModelPlotSettingsWindow(_modelBarWidth,
                                                  _useVerticalSmoothing,
                                                  true);
            if (dlg.ShowDialog() == true)
            {
                // Accepting the dialog replaces the manual model axes and the datafit y-range, and
                // turns auto y off so the new limits are used; the datafit object carries only Y
                // limits, leaving its X values at their defaults.
                _modelBarWidth = (int)dlg.ModelBarWidth;
                _useVerticalSmoothing = dlg.UseVerticalSmoothing;
                _manualAxisSettings = new AxisSettings
                {
                    XAxisMin = dlg.XAxisMin,
                    XAxisMax = dlg.XAxisMax,
                    YAxisMin = dlg.LeftYAxisMin,
                    YAxisMax = dlg.LeftYAxisMax,
                };
                _datafitAxisSettings = new AxisSettings
                {
                    YAxisMin = dlg.RightYAxisMin,
                    YAxisMax = dlg.RightYAxisMax,
                };
                _autoYAxis = false;
                RenderUsingService();
            }
        }

        // Toggles the display of the data fit axis
        private void Toggle_DataFit_Click(object sender, RoutedEventArgs e)
        {
            // This toggle is local to the window and is not saved to user settings.
            _showDatafitAxis = !_showDatafitAxis;
            RenderUsingService();  // Re-render with updated setting
        }

        private void ToggleDoiMask_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is redrawn here; the redraw and checkmark update happen in
            // OnPlotDisplaySettingsChanged when a DOI change is reported.
            bool checkStatus = !UserSettings.Instance.ModelBarSettings.ShowDoiMask;
            PlotDisplaySettingsBus.SetDoiMaskVisibility(checkStatus);
        }

        private void DoiOpacityMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem
                && TryGetDoiOpacityPercent(menuItem.Tag, out var opacityPercent))
            {
                PlotDisplaySettingsBus.SetDoiMaskOpacityPercent(opacityPercent);
            }
        }

        /// <summary>
        /// The tag is parsed from its ToString text, so both an int tag and a string such as "50"
        /// work; a null or non-integer tag returns false with 0.
        /// </summary>
        private static bool TryGetDoiOpacityPercent(object? tag, out int opacityPercent)
        {
            opacityPercent = 0;
            return tag is not null && int.TryParse(tag.ToString(), out opacityPercent);
        }

        // Colorbar options
        private void ColorbarOption_Click(object sender, RoutedEventArgs e)
        {
            // The item's header text is used directly as the colormap name; items with non-string
            // headers do nothing.
            if (sender is System.Windows.Controls.MenuItem clickedItem &&
                clickedItem.Header is string colorScheme)
            {
                PlotDisplaySettingsBus.SetColormap(colorScheme);
            }
        }

        private void ChangeMinMaxColor_Click(object sender, RoutedEventArgs e)
        {
            var settings = UserSettings.Instance;
            // The dialog starts from the shared colorbar range, and the result goes through the
            // bus so every listening window recolors, this one included.
            var dialog = new SetMinMaxDialog(settings.ColorbarSettings.MinValue, settings.ColorbarSettings.MaxValue);

            if (dialog.ShowDialog() == true)
            {
                PlotDisplaySettingsBus.SetRange(dialog.MinValue, dialog.MaxValue);
            }
        }

        // Save button
        private async void SavePlot_Click(object sender, RoutedEventArgs e)
        {
            await PngExporter.ExportPlotWithDialog(this, ModelPlot, ColorbarPlot, 1);
        }

        private void ModelPlot_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                var model = ModelPlot.Model;
                if (model == null) return;

                var pos = e.GetPosition(ModelPlot);
                var xAxis = model.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom);
                if (xAxis == null) return;

                var plotArea = model.PlotArea; // pixel rect
                if (plotArea.Width <= 0) return;

                // The cursor is mapped linearly across the plot area onto the bottom axis range:
                // with area left 50, width 400 and cursor x 250, the fraction is 0.5, and an axis
                // of 0 to 1000 gives dataX 500. Clamping keeps positions outside the area pinned
                // to the nearest axis end.
                double fraction = (pos.X - plotArea.Left) / plotArea.Width;
                if (double.IsNaN(fraction) || double.IsInfinity(fraction)) return;

                if (fraction < 0) fraction = 0;
                if (fraction > 1) fraction = 1;

                double dataX = xAxis.ActualMinimum + fraction * (xAxis.ActualMaximum - xAxis.ActualMinimum);
                if (double.IsNaN(dataX) || double.IsInfinity(dataX)) return;

                // Needs distance, longitude and latitude arrays; the linear scan keeps the first
                // sounding with the smallest distance gap, since ties do not replace the current
                // best.
                if (_payload?.Distance is double[] dist && dist.Length > 0 &&
                    _payload.Longitude is double[] lon && _payload.Latitude is double[] lat)
                {
                    // find nearest index by distance
                    double best = double.MaxValue; int bestIdx = -1;
                    for (int k = 0, n = dist.Length; k < n; k++)
                    {
                        double dv = Math.Abs(dist[k] - dataX);
                        if (dv < best) { best = dv; bestIdx = k; }
                    }

                    if (bestIdx >= 0 && bestIdx < lon.Length && bestIdx < lat.Length)
                    {
                        // The live marker is updated only when this window's owner is a
                        // VisualizationWindow.
                        if (this.Owner is VisualizationWindow vis)
                        {
                            vis.UpdateLiveMarkerLonLat(lon[bestIdx], lat[bestIdx]);
                        }
                    }
                }
            }
            catch
            {
                // swallow UI errors
            }
        }

    }
}
