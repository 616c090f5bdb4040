/*
 * Holds the state of a logarithmic color scale (value range, color map, flip) and derives from it
 * an OxyPlot palette, an Avalonia brush for the legend, and a set of decade ticks. Changes to the
 * range, the map or the flip all go through ChangePalette, which rebuilds the palette and then the
 * brush and ticks under a reentrancy flag. A display-unit change rebuilds only the brush and
 * ticks. Plot code gets a hidden axis from CreateColorAxis and can later call UpdateColorAxis to
 * push new log10 bounds and the current palette onto it.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using System.Collections.ObjectModel;
using System.Globalization;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Localization;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.UI.ColorScale
{
    public partial class ColorScaleViewModel : ObservableObject, IColorScaleViewModel, IColorScaleMenuHost
    {
        public ColorScaleViewModel()
        {
            int paletteSize = 256;

            // The palette is built first because the brush on the next line is created from
            // CurrentPalette; with the defaults it spans 1 to 1000 in 256 steps.
            CurrentPalette = BuildCurrentPalette(paletteSize);
            ColorScaleBrush = ColorScaleBrushFactory.CreateExactBrush(CurrentPalette);

            ColorScaleTicks.Clear();
            (double min, double max) = GetDisplayRange();
            // Ticks here use the default DisplayUnit; a unit set afterwards rebuilds them through
            // OnDisplayUnitChanged.
            foreach (ColorScaleTick tick in BuildLogTicks(min, max))
            {
                ColorScaleTicks.Add(tick);
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor so the palette, brush and ticks already exist
        /// before the unit is applied.
        /// </summary>
        public ColorScaleViewModel(ISettingReader<ModelUnitSettings> modelUnitSettings)
            : this()
        {
            ArgumentNullException.ThrowIfNull(modelUnitSettings);

            // Assigning a unit that differs from the current value raises OnDisplayUnitChanged,
            // which rebuilds the ticks in that unit.
            DisplayUnit = modelUnitSettings.CurrentModelUnit();
            // The callback only assigns DisplayUnit, so each unit change flows through the same
            // OnDisplayUnitChanged rebuild.
            _modelUnitSubscription = modelUnitSettings.SubscribeModelUnitChanged(unit =>
            {
                DisplayUnit = unit;
            });
        }

        #region public methods

        public string Title => ModelUnitLabels.AxisTitle(DisplayUnit);

        /// <summary>
        /// The axis is hidden because the visible legend is drawn from ColorScaleBrush and
        /// ColorScaleTicks; cells with invalid numbers render transparent.
        /// </summary>
        public LinearColorAxis CreateColorAxis()
        {
            LinearColorAxis colorAxis = new LinearColorAxis
            {
                Key = "ColorAxis",
                Position = AxisPosition.Right,
                IsAxisVisible = false,
                InvalidNumberColor = OxyColors.Transparent
            };

            UpdateColorAxis(colorAxis);
            return colorAxis;
        }

        /// <summary>
        /// Axis bounds are in log10 of the display range, e.g. a range of 1 to 1000 gives Minimum 0
        /// and Maximum 3.
        /// </summary>
        public void UpdateColorAxis(LinearColorAxis colorAxis)
        {
            (double min, double max) = GetDisplayRange();

            double logMin = Math.Log10(min);
            double logMax = Math.Log10(max);

            colorAxis.Maximum = logMax;
            colorAxis.Minimum = logMin;
            colorAxis.Palette = CurrentPalette;
        }

        /// <summary>
        /// Uses whatever CurrentPalette holds, so callers that change the map must replace the
        /// palette before calling this.
        /// </summary>
        private void BuildColorScaleVisuals()
        {
            (double min, double max) = GetDisplayRange();

            ColorScaleBrush = ColorScaleBrushFactory.CreateExactBrush(CurrentPalette);

            ColorScaleTicks.Clear();
            foreach (ColorScaleTick tick in BuildLogTicks(min, max))
            {
                ColorScaleTicks.Add(tick);
            }
        }

        /// <summary>
        /// Repairs unusable input so the logarithms below stay defined: a non-positive or
        /// non-finite min becomes 1, and a max not above min becomes ten times min, e.g. min 5 and
        /// max 5 give (5, 50), and min 0 and max 0.5 give (1, 10).
        /// </summary>
        private (double Min, double Max) GetValidColorScaleRange()
        {
            double min = ColorScaleMin;
            double max = ColorScaleMax;

            if (min <= 0 || !double.IsFinite(min))
            {
                min = 1;
            }

            if (max <= min || !double.IsFinite(max))
            {
                max = min * 10;
            }

            return (min, max);
        }

        /// <summary>
        /// Returns the current color-scale range converted to the active display unit.
        /// </summary>
        public (double Min, double Max) GetDisplayRange()
        {
            // Converted to the current display unit
            (double min, double max) range = GetValidColorScaleRange();
            return ModelUnitConversion.ToDisplayRange(range.min, range.max, DisplayUnit);
        }

        private OxyPalette BuildCurrentPalette(int n)
        {
            return CreatePalette(
                ColorScaleMin,
                ColorScaleMax,
                SelectedColorMap,
                IsColorMapFlipped,
                n);
        }

        public static OxyPalette CreatePalette(
            double min,
            double max,
            ColorMapKind colorMapKind,
            bool isFlipped,
            int n = 256)
        {
            return PaletteFactory.CreatePalette(min, max, colorMapKind, isFlipped, n);
        }

        /// <summary>
        /// Returns an empty sequence for a non-positive or inverted range. Positions are fractions
        /// of the natural-log span, and that ratio is the same in any log base, e.g. for 1 to 1000
        /// the value 10 sits at ln 10 / ln 1000 = 1/3.
        /// </summary>
        private IEnumerable<ColorScaleTick> BuildLogTicks(double min, double max)
        {
            List<ColorScaleTick> ticks = new List<ColorScaleTick>();

            if (min <= 0 || max <= 0 || min >= max)
            {
                return ticks;
            }

            double logMin = Math.Log(min);
            double logMax = Math.Log(max);
            double range = logMax - logMin;

            double scale = 1.0 / range;

            double logMinDecades = Math.Log10(min);
            double logMaxDecades = Math.Log10(max);

            // Floor and ceiling widen the loop to whole decades so partial decades at both ends
            // are visited; values outside the range are then dropped by the bounds check.
            int startPower = (int)Math.Floor(logMinDecades);
            int endPower = (int)Math.Ceiling(logMaxDecades);

            // Small tolerance for floating-point rounding
            double lowerBound = min * 0.999999999;
            // Without this tolerance an endpoint such as 1000, when the range end is off by
            // rounding, could be skipped.
            double upperBound = max * 1.000000001;

            for (int power = startPower; power <= endPower; power++)
            {
                double decadeBase = Math.Pow(10.0, power);

                // Ticks at all nine divisions, labels at 1 and 3
                for (int i = 1; i <= 9; i++)
                {
                    double value = i * decadeBase;

                    if (value < lowerBound || value > upperBound)
                    {
                        continue;
                    }

                    double logPos = Math.Log(value);
                    double position = (logPos - logMin) * scale;
                    // Values let in by the tolerance can land a hair below 0 or above 1, so the
                    // position is clamped into the legend.
                    position = Math.Clamp(position, 0.0, 1.0);

                    string label = i == 1 || i == 3
                        ? FormatTickLabel(value)
                        : string.Empty;

                    ticks.Add(new ColorScaleTick(position, label));
                }
            }

            return ticks.OrderBy(t => t.Position);
        }

        /// <summary>
        /// Formats logarithmic tick labels.
        /// Values below 1 are displayed in non-scientific notation with at most
        /// three significant digits.
        /// </summary>
        private static string FormatTickLabel(double value)
        {
            // Values of 1 or more are whole multiples of a power of ten, so an integer format is
            // enough.
            if (value >= 1.0)
            {
                return value.ToString("0", CultureInfo.InvariantCulture);
            }

            // Rounding removes floating-point noise, e.g. 3 × 0.1 gives 0.30000000000000004, which
            // becomes 0.3.
            double rounded = ModelUnitConversion.RoundToSignificantDigits(
                value,
                significantDigits: 3);

            // This custom format keeps small values out of scientific notation, showing up to ten
            // decimals.
            return rounded.ToString("0.##########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false without doing anything while a change is already in progress. The palette
        /// is built from the arguments before SelectedColorMap and IsColorMapFlipped are assigned;
        /// those assignments fire their change handlers, which call back in here and hit the flag.
        /// </summary>
        private bool ChangePalette(ColorMapKind colorMapKind, bool isFlipped)
        {
            if (_supressUpdates)
            {
                return false;
            }

            try
            {
                _supressUpdates = true;

                int paletteSize = 256;

                CurrentPalette = CreatePalette(
                    ColorScaleMin,
                    ColorScaleMax,
                    colorMapKind,
                    isFlipped,
                    paletteSize);

                SelectedColorMap = colorMapKind;
                IsColorMapFlipped = isFlipped;

                BuildColorScaleVisuals();
            }
            finally
            {
                // Resetting in finally keeps later changes working even if palette creation
                // throws.
                _supressUpdates = false;
            }

            return true;
        }

        #endregion public methods

        #region relay commands

        /// <summary>
        /// Each command keeps the current flip state and changes only the map, or only the flip for
        /// FlipColorMap.
        /// </summary>
        [RelayCommand]
        public void FlipColorMap()
        {
            ChangePalette(SelectedColorMap, !IsColorMapFlipped);
        }

        [RelayCommand]
        public void SetJetPalette()
        {
            ChangePalette(ColorMapKind.Jet, IsColorMapFlipped);
        }

        [RelayCommand]
        public void SetTurboPalette()
        {
            ChangePalette(ColorMapKind.Turbo, IsColorMapFlipped);
        }

        [RelayCommand]
        public void SetGistNcarPalette()
        {
            ChangePalette(ColorMapKind.GistNcar, IsColorMapFlipped);
        }

        [RelayCommand]
        public void SetRainbowPalette()
        {
            ChangePalette(ColorMapKind.Rainbow, IsColorMapFlipped);
        }

        [RelayCommand]
        public void SetCertR1Palette()
        {
            ChangePalette(ColorMapKind.CertR1, IsColorMapFlipped);
        }

        [RelayCommand]
        public void SetViridisPalette()
        {
            ChangePalette(ColorMapKind.Viridis, IsColorMapFlipped);
        }

        #endregion relay commands

        #region public observable states

        public ObservableCollection<ColorScaleTick> ColorScaleTicks { get; } = new ObservableCollection<ColorScaleTick>();

        public IAsyncRelayCommand SetMinMaxCommand { get; } = new AsyncRelayCommand(() => Task.CompletedTask);

        [ObservableProperty]
        private bool _isColorMapFlipped;

        [ObservableProperty]
        private TEMImage.Shared.Types.ColorMapKind _selectedColorMap;

        [ObservableProperty]
        private bool _useDiscreteColorBands;

        public bool HasPlotData { get; }

        public bool IsJetPaletteSelected => SelectedColorMap == ColorMapKind.Jet;

        public bool IsTurboPaletteSelected => SelectedColorMap == ColorMapKind.Turbo;

        public bool IsGistNcarPaletteSelected => SelectedColorMap == ColorMapKind.GistNcar;

        public bool IsRainbowPaletteSelected => SelectedColorMap == ColorMapKind.Rainbow;

        public bool IsCertR1PaletteSelected => SelectedColorMap == ColorMapKind.CertR1;

        public bool IsViridisPaletteSelected => SelectedColorMap == ColorMapKind.Viridis;

        #endregion public observable states

        #region private observable states

        /// <summary>
        /// The default range covers three decades, 1 to 1000.
        /// </summary>
        [ObservableProperty]
        private double _colorScaleMin = 1;

        [ObservableProperty]
        private double _colorScaleMax = 1000;

        [ObservableProperty]
        private IBrush _colorScaleBrush = Brushes.Transparent;

        [ObservableProperty]
        private OxyPalette _currentPalette;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Title))]
        private ModelUnit _displayUnit;

        /// <summary>
        /// Min and max feed CreatePalette directly, so a new bound needs a new palette, not just
        /// new ticks.
        /// </summary>
        partial void OnColorScaleMinChanged(double value)
        {
            ChangePalette(SelectedColorMap, IsColorMapFlipped);
        }

        partial void OnColorScaleMaxChanged(double value)
        {
            ChangePalette(SelectedColorMap, IsColorMapFlipped);
        }

        partial void OnIsColorMapFlippedChanged(bool value)
        {
            ChangePalette(SelectedColorMap, value);
        }

        /// <summary>
        /// The Is…Selected notifications run after ChangePalette returns, so menu check states
        /// update whether the map was set directly or by a command whose nested call was
        /// suppressed.
        /// </summary>
        partial void OnSelectedColorMapChanged(TEMImage.Shared.Types.ColorMapKind value)
        {
            ChangePalette(value, IsColorMapFlipped);

            OnPropertyChanged(nameof(IsJetPaletteSelected));
            OnPropertyChanged(nameof(IsTurboPaletteSelected));
            OnPropertyChanged(nameof(IsGistNcarPaletteSelected));
            OnPropertyChanged(nameof(IsRainbowPaletteSelected));
            OnPropertyChanged(nameof(IsCertR1PaletteSelected));
            OnPropertyChanged(nameof(IsViridisPaletteSelected));
        }

        /// <summary>
        /// Only the brush and ticks depend on the display unit; the palette is built from the
        /// unconverted min and max, so it is left as is.
        /// </summary>
        partial void OnDisplayUnitChanged(ModelUnit value)
        {
            BuildColorScaleVisuals();
        }

        #endregion private observable states

        #region private properties

        private readonly IDisposable? _modelUnitSubscription;

        /// <summary>
        /// Set only for the duration of ChangePalette to break the loop between it and the property
        /// change handlers.
        /// </summary>
        private bool _supressUpdates;

        #endregion private properties
    }
}
