using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using VirtualGrid.Avalonia.Utils;

namespace VirtualGrid.Avalonia.Controls
{
  /// <summary>
  /// A formatted numeric display control with support for locale-aware
  /// number formatting and optional significant digit
  /// shading to highlight display truncation.
  /// </summary>
  public class DecimalBlock : TemplatedControl
  {
    /// <summary>
    /// Defines the <see cref="DisplayText"/> property.
    /// </summary>
    public static readonly DirectProperty<DecimalBlock, string> DisplayTextProperty =
        AvaloniaProperty.RegisterDirect<DecimalBlock, string>(
            nameof(DisplayText), o => o.DisplayText);

    /// <summary>
    /// Defines the <see cref="Value"/> property.
    /// </summary>
    public static readonly DirectProperty<DecimalBlock, decimal?> ValueProperty =
        AvaloniaProperty.RegisterDirect<DecimalBlock, decimal?>(
            nameof(Value), o => o.Value, (o, v) => o.Value = v);

    private decimal? _value;

    private ColumnFormatting _format;
    private string _displayText;
    private bool _doShading;
    private int? _significantDecimals;

    private ContentPresenter _presenter;
    private TextBlock _text;

    /// <summary>
    /// Invariant defaults let UpdateNumber format before any setting changes.
    /// </summary>
    private NumberFormat _numberFormat = new(default, default, default, CultureInfo.InvariantCulture);
    private CultureInfo _culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Both hold four entries, indexed alike: prefix, segment 1, segment 2, suffix. _runs stays
    /// null until shading is first shown with a template.
    /// </summary>
    private Run[] _runs;
    private string[] _segments;

    private bool _shadeLeading;
    /// <summary>
    /// Zero means the runs are not in _text.Inlines.
    /// </summary>
    private int _runCount;
    private ImmutableSolidColorBrush _derivedShade;
    private BrushObserver _brushObserver;
    private bool _attached;

    private DockPanel _decorations;
    private TextBlock _unit;
    private TextBlock _approximation;

    /// <summary>
    /// Gets the current display text representation of the number.
    /// </summary>
    public string DisplayText => _displayText;

    /// <summary>
    /// Gets or sets the numeric value to display.
    /// </summary>
    public decimal? Value
    {
      get => _value;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        VerifyAccess();

        decimal? old = _value;
        // A change of scale alone counts as a change. 1.0m and 1.00m compare equal with ==, but
        // their bits differ, so switching between them still raises the property change and
        // reformats. Null to null is never a change. The display itself is updated from
        // OnPropertyChanged, not here.
        if (old.HasValue == value.HasValue &&
            (!value.HasValue || SameDecimalBits(old.GetValueOrDefault(),
                value.GetValueOrDefault())))
        {
          return;
        }

        _value = value;
        RaisePropertyChanged(ValueProperty, old, value);
      }
    }

    // decimal == disagrees with memcmp ordering on representations (+0/-0, 0-scale):
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool SameDecimalBits(decimal left, decimal right)
        => Unsafe.BitCast<decimal, UInt128>(left) ==
            Unsafe.BitCast<decimal, UInt128>(right);

    /// <summary>
    /// Gets or sets the number format style.
    /// </summary>
    public ColumnFormatting Format
    {
      get => _format;
      set => SetAndRaise(FormatProperty, ref _format, value);
    }

    /// <summary>
    /// Defines the <see cref="Format"/> property.
    /// </summary>
    public static readonly DirectProperty<DecimalBlock, ColumnFormatting> FormatProperty =
        AvaloniaProperty.RegisterDirect<DecimalBlock, ColumnFormatting>(
            nameof(Format), o => o.Format, (o, v) => o.Format = v);

    /// <summary>
    /// Gets or sets the maximum number of decimal places to show,
    /// or null for culture defaults.
    /// </summary>
    public int? Decimals
    {
      get => GetValue(DecimalsProperty);
      set => SetValue(DecimalsProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="Decimals"/> property.
    /// </summary>
    public static readonly StyledProperty<int?> DecimalsProperty =
        AvaloniaProperty.Register<DecimalBlock, int?>(
            nameof(Decimals), default(int?),
            validate: v => v is null or >= 0 and <= 28);

    /// <summary>
    /// Gets or sets how midpoint rounding should be applied,
    /// or null for the .NET default.
    /// </summary>
    public MidpointRounding? RoundingMode
    {
      get => GetValue(RoundingModeProperty);
      set => SetValue(RoundingModeProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="RoundingMode"/> property.
    /// </summary>
    public static readonly StyledProperty<MidpointRounding?> RoundingModeProperty =
        AvaloniaProperty.Register<DecimalBlock, MidpointRounding?>(
            nameof(RoundingMode), default(MidpointRounding?),
            validate: v => v is null || Enum.IsDefined(v.Value));

    /// <summary>
    /// Gets or sets the culture used for formatting.
    /// </summary>
    public CultureInfo Culture
    {
      get => _culture;
      set
      {
        VerifyAccess();
        ArgumentNullException.ThrowIfNull(value);

        if (ReferenceEquals(_culture, value))
        {
          return;
        }

        CultureInfo old = _culture;
        _culture = value;
        // Rebuilt before UpdateNumber so the new culture is used. Two distinct but equal
        // CultureInfo instances still count as a change.
        _numberFormat = new NumberFormat(_format, Decimals, RoundingMode, value);
        UpdateNumber();
        RaisePropertyChanged(CultureProperty, old, value);
      }
    }

    /// <summary>
    /// Defines the <see cref="Culture"/> property.
    /// </summary>
    public static readonly DirectProperty<DecimalBlock, CultureInfo> CultureProperty =
        AvaloniaProperty.RegisterDirect<DecimalBlock, CultureInfo>(
            nameof(Culture), o => o.Culture, (o, v) => o.Culture = v,
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Gets or sets a value indicating whether to enable 2-tone shading to
    /// highlight the display truncation boundary.
    /// </summary>
    public bool DoShading
    {
      get => GetValue(DoShadingProperty);
      set => SetValue(DoShadingProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="DoShading"/> property.
    /// </summary>
    public static readonly StyledProperty<bool> DoShadingProperty =
        AvaloniaProperty.Register<DecimalBlock, bool>(nameof(DoShading));

    /// <summary>
    /// Gets or sets the number of significant decimal places to highlight.
    /// Significant decimals are measured from the leading non-zero digit;
    /// values with a negative exponent show one additional highlighted
    /// leading zero. If set to null, automatic mode is used.
    /// </summary>
    public int? SignificantDecimals
    {
      get => GetValue(SignificantDecimalsProperty);
      set => SetValue(SignificantDecimalsProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="SignificantDecimals"/> property.
    /// </summary>
    public static readonly StyledProperty<int?> SignificantDecimalsProperty =
        AvaloniaProperty.Register<DecimalBlock, int?>(
            nameof(SignificantDecimals), default(int?),
            validate: v => v is null or >= 0);

    /// <summary>
    /// Gets or sets the minimum number of visible digits after the radix
    /// point required for the shade to appear. Fractions with fewer
    /// visible digits are left entirely unshaded.
    /// </summary>
    public int MinimumFractionalDigitsForShading
    {
      get => GetValue(MinimumFractionalDigitsForShadingProperty);
      set => SetValue(MinimumFractionalDigitsForShadingProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="MinimumFractionalDigitsForShading"/> property.
    /// </summary>
    public static readonly StyledProperty<int> MinimumFractionalDigitsForShadingProperty =
        AvaloniaProperty.Register<DecimalBlock, int>(
            nameof(MinimumFractionalDigitsForShading), 3,
            validate: v => v >= 1);

    /// <summary>
    /// Gets or sets the opacity of the ShadedForeground shading
    /// (0.0 to 1.0). Used when <see cref="ShadedForeground"/> is unset.
    /// </summary>
    public double ShadeOpacity
    {
      get => GetValue(ShadeOpacityProperty);
      set => SetValue(ShadeOpacityProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="ShadeOpacity"/> property.
    /// </summary>
    public static readonly StyledProperty<double> ShadeOpacityProperty =
        AvaloniaProperty.Register<DecimalBlock, double>(
            nameof(ShadeOpacity), 0.6,
            validate: v => double.IsFinite(v) && v is >= 0d and <= 1d);

    /// <summary>
    /// Gets or sets the foreground brush for shaded decimal digits.
    /// This property takes priority over <see cref="ShadeOpacity"/>.
    /// </summary>
    public IBrush ShadedForeground
    {
      get => GetValue(ShadedForegroundProperty);
      set => SetValue(ShadedForegroundProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="ShadedForeground"/> property.
    /// </summary>
    public static readonly StyledProperty<IBrush> ShadedForegroundProperty =
        AvaloniaProperty.Register<DecimalBlock, IBrush>(nameof(ShadedForeground));

    /// <summary>
    /// Gets or sets the text trimming behavior.
    /// </summary>
    public TextTrimming TextTrimming
    {
      get => GetValue(TextTrimmingProperty);
      set => SetValue(TextTrimmingProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="TextTrimming"/> property.
    /// </summary>
    public static readonly StyledProperty<TextTrimming> TextTrimmingProperty =
        AvaloniaProperty.Register<DecimalBlock, TextTrimming>(
            nameof(TextTrimming), TextTrimming.CharacterEllipsis);

    /// <summary>
    /// Gets or sets the font family used for the number text.
    /// </summary>
    public FontFamily NumberFontFamily
    {
      get => GetValue(NumberFontFamilyProperty);
      set => SetValue(NumberFontFamilyProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="NumberFontFamily"/> property.
    /// </summary>
    public static readonly StyledProperty<FontFamily> NumberFontFamilyProperty =
        AvaloniaProperty.Register<DecimalBlock, FontFamily>(
            nameof(NumberFontFamily));

    /// <summary>
    /// Gets or sets the unit text to display after the number (for example,
    /// "%" or "$"). Set to null or empty for no unit display.
    /// </summary>
    public string UnitText
    {
      get => GetValue(UnitTextProperty);
      set => SetValue(UnitTextProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="UnitText"/> property.
    /// </summary>
    public static readonly StyledProperty<string> UnitTextProperty =
        AvaloniaProperty.Register<DecimalBlock, string>(nameof(UnitText));

    /// <summary>
    /// Gets or sets the brush used for the unit text.
    /// </summary>
    public IBrush UnitForeground
    {
      get => GetValue(UnitForegroundProperty);
      set => SetValue(UnitForegroundProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="UnitForeground"/> property.
    /// </summary>
    public static readonly StyledProperty<IBrush> UnitForegroundProperty =
        AvaloniaProperty.Register<DecimalBlock, IBrush>(nameof(UnitForeground));

    /// <summary>
    /// Gets or sets a value indicating whether the unit text is displayed
    /// after the number.
    /// </summary>
    public bool ShowUnit
    {
      get => GetValue(ShowUnitProperty);
      set => SetValue(ShowUnitProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="ShowUnit"/> property.
    /// </summary>
    public static readonly StyledProperty<bool> ShowUnitProperty =
        AvaloniaProperty.Register<DecimalBlock, bool>(nameof(ShowUnit), true);

    /// <summary>
    /// Gets or sets the maximum width of the unit text line (such as "$/psi")
    /// to allow before it gets clipped with an ellipsis.
    /// </summary>
    public double UnitMaxWidth
    {
      get => GetValue(UnitMaxWidthProperty);
      set => SetValue(UnitMaxWidthProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="UnitMaxWidth"/> property.
    /// </summary>
    public static readonly StyledProperty<double> UnitMaxWidthProperty =
        AvaloniaProperty.Register<DecimalBlock, double>(
            nameof(UnitMaxWidth), 25d,
            validate: v => double.IsFinite(v) && v >= 0d);

    /// <summary>
    /// Gets or sets a value indicating whether the value is dynamic and the
    /// number displayed is to be regarded as approximate.
    /// When true, an approximation sign is drawn before the number to indicate roundoff.
    /// </summary>
    public bool IsApproximate
    {
      get => GetValue(IsApproximateProperty);
      set => SetValue(IsApproximateProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="IsApproximate"/> property.
    /// </summary>
    public static readonly StyledProperty<bool> IsApproximateProperty =
        AvaloniaProperty.Register<DecimalBlock, bool>(nameof(IsApproximate));

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
      base.OnPropertyChanged(change);

      AvaloniaProperty property = change.Property;

      // The Value setter only raises the change; formatting happens here.
      if (property == ValueProperty)
      {
        UpdateNumber();
        return;
      }

      // Publish raises DisplayText; returning here keeps it from reaching OnSettingChanged.
      if (property == DisplayTextProperty)
      {
        return;
      }

      OnSettingChanged(property);
    }

    private void OnSettingChanged(AvaloniaProperty property)
    {
      if (property == FormatProperty ||
          property == DecimalsProperty ||
          property == RoundingModeProperty)
      {
        _culture = Culture;
        _numberFormat = new NumberFormat(_format, Decimals, RoundingMode, _culture);
        UpdateNumber();
        return;
      }

      if (property == DoShadingProperty ||
          property == SignificantDecimalsProperty ||
          property == MinimumFractionalDigitsForShadingProperty)
      {
        bool old = _doShading;
        _doShading = DoShading;
        _significantDecimals = SignificantDecimals;

        // Segments must be filled before SetTextMode, which seeds newly created runs from
        // _segments.
        if (_doShading)
        {
          UpdateSegments();
        }

        // Switching between plain text and runs happens only when shading is toggled.
        if (old != _doShading)
        {
          SetTextMode();
        }

        UpdateBrushSubscription();
        UpdateForegrounds();
        return;
      }

      if (property == ForegroundProperty ||
          property == ShadeOpacityProperty ||
          property == ShadedForegroundProperty ||
          property == UnitForegroundProperty)
      {
        UpdateBrushSubscription();
        UpdateForegrounds();
        return;
      }

      if (property == TextTrimmingProperty && _text is not null)
      {
        _text.TextTrimming = TextTrimming;
        return;
      }

      if (property == NumberFontFamilyProperty)
      {
        UpdateNumberFont();
        return;
      }

      if (property == UnitTextProperty ||
          property == ShowUnitProperty ||
          property == UnitMaxWidthProperty ||
          property == IsApproximateProperty)
      {
        UpdateDecorations();
      }
    }

    [SkipLocalsInit]
    private void UpdateNumber()
    {
      if (_value is decimal value)
      {
        // Longer output goes through FormatLarge, which starts at 256. SkipLocalsInit leaves this
        // buffer uninitialized, and only the written prefix is read.
        Span<char> buffer = stackalloc char[128];
        if (_numberFormat.TryFormat(value, buffer, out int written))
        {
          Publish(buffer[..written]);
        }
        else
        {
          FormatLarge(value);
        }
      }
      else
      {
        // A null value publishes an empty string.
        Publish([]);
      }

      if (_doShading)
      {
        UpdateSegments();
      }
    }

    private void FormatLarge(decimal value)
    {
      int size = 256;

      while (true)
      {
        // Rent can return a larger array than asked for. Publish copies the text into a new string
        // before the buffer goes back to the pool in finally.
        char[] buffer = ArrayPool<char>.Shared.Rent(size);
        try
        {
          if (_numberFormat.TryFormat(value, buffer, out int written))
          {
            Publish(buffer.AsSpan(0, written));
            break;
          }
        }
        finally
        {
          ArrayPool<char>.Shared.Return(buffer);
        }

        // checked turns a size overflow into an OverflowException. The loop ends only by a
        // successful format or by an exception.
        size = checked(size * 2);
      }
    }

    private void Publish(ReadOnlySpan<char> text)
    {
      // _displayText starts null, so the first publish always raises, even for empty text. While
      // shading is on, _text.Text is left alone; the runs get their text from UpdateSegments,
      // which UpdateNumber calls after this.
      if (_displayText is not null && text.SequenceEqual(_displayText.AsSpan()))
      {
        return;
      }

      string next = text.IsEmpty ? string.Empty : new string(text);
      string old = _displayText;
      _displayText = next;
      RaisePropertyChanged(DisplayTextProperty, old, next);

      if (!_doShading && _text is not null)
      {
        _text.Text = _displayText;
      }
    }

    /// <summary>
    /// Splits DisplayText into four segments: the non-digit prefix (sign, symbol), the digits
    /// before the split, the digits after it, and the non-digit suffix. Only segments 1 and 2 trade
    /// the plain and shaded roles. For example, "-1,234.56789" at two decimals gives "-",
    /// "1,234.56", "789" and "".
    /// </summary>
    private void UpdateSegments()
    {
      _segments ??= new string[4];

      string value = _displayText ?? string.Empty;

      int start = 0;
      while (start < value.Length && !char.IsAsciiDigit(value[start]))
      {
        start++;
      }

      int end = value.Length;
      while (end > start && !char.IsAsciiDigit(value[end - 1]))
      {
        end--;
      }

      decimal magnitude = decimal.Abs(_value ?? 0m);
      bool leadingZero = _significantDecimals is null &&
          _value is not null && magnitude < 0.1m;

      int splitIndex = end;
      // In automatic mode, a magnitude below 0.1 shades the leading zeros and separators instead
      // of the tail. "0.00123" gives a shaded "0.00" and a plain "123". Zero itself becomes one
      // fully shaded segment. MinimumFractionalDigitsForShading is not applied on this path.
      if (leadingZero)
      {
        splitIndex = start;

        string decimalSeparator = _culture.NumberFormat.NumberDecimalSeparator;
        string groupSeparator = _culture.NumberFormat.NumberGroupSeparator;

        while (splitIndex < end)
        {
          if (value[splitIndex] == '0')
          {
            splitIndex++;
          }
          else if (decimalSeparator.Length > 0 &&
              value.AsSpan(splitIndex, end - splitIndex).StartsWith(decimalSeparator.AsSpan()))
          {
            splitIndex += decimalSeparator.Length;
          }
          else if (groupSeparator.Length > 0 &&
              value.AsSpan(splitIndex, end - splitIndex).StartsWith(groupSeparator.AsSpan()))
          {
            splitIndex += groupSeparator.Length;
          }
          else
          {
            break;
          }
        }
      }
      else
      {
        // An explicit count is taken as digits after the decimal separator. If the digits hold no
        // separator, splitIndex stays at end and nothing is shaded.
        int decimals = _significantDecimals ?? AutomaticSignificance(magnitude);
        string decimalSeparator = _culture.NumberFormat.NumberDecimalSeparator;
        int relativeDecimal = value.AsSpan(start, end - start).IndexOf(decimalSeparator.AsSpan());

        if (relativeDecimal >= 0)
        {
          int decimalIndex = start + relativeDecimal;
          int fractionStart = decimalIndex + decimalSeparator.Length;

          // Only a fraction with enough visible digits gets a shade at all.
          if (end - fractionStart >= MinimumFractionalDigitsForShading)
          {
            // Zero decimals puts the split on the separator, so the separator and the whole
            // fraction are shaded. Math.Min keeps the split at or before end. With the default
            // minimum of 3, "12.34" is never shaded, while "12.3456" at two decimals splits into
            // "12.34" and "56".
            splitIndex = decimals == 0 ? decimalIndex :
                fractionStart + Math.Min(decimals, end - fractionStart);
          }
        }
      }

      // The roles of segments 1 and 2 flip only when leading-zero mode changes, so brushes are
      // reassigned only then. _shadeLeading must be stored first because UpdateForegrounds reads
      // it.
      bool roleSwap = _shadeLeading != leadingZero;
      _shadeLeading = leadingZero;

      SetSegment(0, value.AsSpan(0, start));
      SetSegment(1, value.AsSpan(start, splitIndex - start));
      SetSegment(2, value.AsSpan(splitIndex, end - splitIndex));
      SetSegment(3, value.AsSpan(end));

      if (roleSwap)
      {
        UpdateForegrounds();
      }
    }

    /// <summary>
    /// Gives six decimals for magnitudes up to 1 and one fewer per decade above that: 5 up to 10, 4
    /// up to 100, 2 for 1234.5, and 0 above 100000. Upper bounds are inclusive, so exactly 10 still
    /// gets 5.
    /// </summary>
    private static int AutomaticSignificance(decimal magnitude)
    {
      int decimals = 6;
      for (decimal bound = 1m; bound < magnitude && decimals > 0; bound *= 10m, decimals--)
      {
      }

      return decimals;
    }

    private void SetSegment(int index, ReadOnlySpan<char> value)
    {
      // Unchanged text leaves the existing string and run untouched.
      if (_segments[index] is not null && value.SequenceEqual(_segments[index].AsSpan()))
      {
        return;
      }

      _segments[index] = value.IsEmpty ? string.Empty : new string(value);

      // The runs may not exist yet; the stored segment seeds them later.
      if (_runs is not null)
      {
        _runs[index].Text = _segments[index];
      }
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
      base.OnApplyTemplate(e);

      // _text and the decoration panel are reused across templates. They are detached from the old
      // presenter first so they can be placed in the new one, because a control can have only one
      // visual parent.
      if (_presenter is not null)
      {
        _presenter.Content = null;
      }

      _presenter = e.NameScope.Find<ContentPresenter>("PART_Presenter");

      _text ??= new TextBlock
      {
        Name = "PART_NumberText",
        TextAlignment = TextAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        ClipToBounds = true,
      };

      _text.TextTrimming = TextTrimming;
      UpdateNumberFont();

      SetTextMode();
      UpdateDecorations();
      UpdateForegrounds();
    }

    // A null font family leaves no local value, so the TextBlock's own
    // FontFamily default applies without copying it here.
    private void UpdateNumberFont()
    {
      if (_text is null)
      {
        return;
      }

      FontFamily family = NumberFontFamily;
      if (family is not null)
      {
        _text.FontFamily = family;
      }
      else
      {
        _text.ClearValue(TextBlock.FontFamilyProperty);
      }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      Size measured = base.MeasureOverride(availableSize);

      // Ceiling matters: the presenter centers over arranged height, and
      // half-pixel text offsets invite fractional-pixel LCD fringes.
      if (_presenter is null || _text is null)
      {
        return measured;
      }

      Typeface face = new(_text.FontFamily, _text.FontStyle,
          _text.FontWeight, _text.FontStretch);
      FontMetrics metrics = face.GlyphTypeface.Metrics;
      // For example, a line spacing of 1.2 em at FontSize 13 gives 15.6, reported as 16. Taking
      // the max guarantees at least one full line of height, whatever the children measured.
      double cell = Math.Ceiling(
          metrics.LineSpacing * _text.FontSize / metrics.DesignEmHeight);

      return new Size(measured.Width, Math.Max(measured.Height, cell));
    }

    private void SetTextMode()
    {
      if (_text is null)
      {
        return;
      }

      if (_doShading)
      {
        if (_runs is null)
        {
          _runs = new[] { new Run(), new Run(), new Run(), new Run() };
          for (int i = 0; i < _runs.Length; i++)
          {
            _runs[i].Text = _segments[i];
          }
        }

        // _runCount records whether the runs sit in Inlines, so they are added only once. Text is
        // cleared first so that only the runs supply the content.
        if (_runCount == 0)
        {
          _text.Text = null;
          _text.Inlines.AddRange(_runs);
          _runCount = _runs.Length;
        }
      }
      else
      {
        if (_runCount > 0)
        {
          _text.Inlines.Clear();
          _runCount = 0;
        }

        // Publish skips _text.Text while shading is on, so the plain text is refreshed here when
        // leaving run mode.
        _text.Text = _displayText;
      }
    }

    private void UpdateForegrounds()
    {
      if (_text is not null)
      {
        _text.Foreground = Foreground;
      }

      if (_approximation is not null)
      {
        _approximation.Foreground = Foreground;
      }

      if (_unit is not null)
      {
        _unit.Foreground = UnitForeground ?? Foreground;
      }

      if (!_doShading)
      {
        return;
      }

      IBrush shaded = ShadedForeground;
      if (shaded is null)
      {
        // A non-solid Foreground has no single color, so the derived shade falls back to black.
        // The brush is cached and rebuilt only on a color or opacity change, which lets
        // SetRunForeground's reference check skip unchanged runs.
        Color color = (Foreground as ISolidColorBrush)?.Color ?? Colors.Black;
        double opacity = ShadeOpacity;

        if (_derivedShade is null || _derivedShade.Color != color ||
            !_derivedShade.Opacity.Equals(opacity))
        {
          _derivedShade = new ImmutableSolidColorBrush(color, opacity);
        }

        shaded = _derivedShade;
      }

      if (_runs is null)
      {
        return;
      }

      // The prefix and suffix runs always use Foreground; only runs 1 and 2 can take the shade.
      SetRunForeground(0, Foreground);
      SetRunForeground(1, _shadeLeading ? shaded : Foreground);
      SetRunForeground(2, _shadeLeading ? Foreground : shaded);
      SetRunForeground(3, Foreground);
    }

    private void SetRunForeground(int index, IBrush brush)
    {
      if (ReferenceEquals(_runs[index].Foreground, brush))
      {
        return;
      }

      _runs[index].Foreground = brush;
    }

    private void UpdateDecorations()
    {
      if (_presenter is null || _text is null)
      {
        return;
      }

      bool showUnitText = ShowUnit && !string.IsNullOrEmpty(UnitText);
      bool showApproximation = IsApproximate;

      if (!showUnitText && !showApproximation)
      {
        // _text must leave the panel before it can become the presenter's content directly.
        if (_decorations is not null)
        {
          _decorations.Children.Clear();
        }

        _presenter.Content = _text;
        return;
      }

      if (_decorations is null || !ReferenceEquals(_presenter.Content, _decorations))
      {
        // Clearing the content first detaches _text from the presenter so it can be added to the
        // panel. The panel may still hold children from an earlier layout, hence the Clear.
        _presenter.Content = null;
        _decorations ??= new DockPanel { LastChildFill = false, HorizontalAlignment = HorizontalAlignment.Right };
        _decorations.Children.Clear();
        _presenter.Content = _decorations;
      }

      if (showUnitText)
      {
        if (_unit is null)
        {
          _unit = new TextBlock
          {
            Name = "PART_Unit",
            FontSize = 8,
            Opacity = 0.8,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
          };
          DockPanel.SetDock(_unit, Dock.Right);
        }

        _unit.Text = UnitText;
        _unit.Foreground = UnitForeground ?? Foreground;
        // Width is the lesser of 25 and UnitMaxWidth, so units of any length take the same column
        // and numbers line up across rows. A max of 10 gives 10; a max of 40 still gives 25.
        _unit.Width = Math.Min(25d, UnitMaxWidth);
        _unit.MaxWidth = UnitMaxWidth;
      }

      if (showApproximation)
      {
        _approximation ??= new TextBlock
        {
          Name = "PART_Approximation",
          Text = "≈",
          VerticalAlignment = VerticalAlignment.Center,
        };

        _approximation.Foreground = Foreground;
        DockPanel.SetDock(_approximation, Dock.Left);
      }

      // The panel is rebuilt only when its set of children differs. Order matters here. The unit
      // docks right first, the text docks right beside it, and the sign docks left. With
      // LastChildFill off and right alignment, the panel sizes to its content, so the sign sits
      // just before the number.
      int expectedCount = 1 + (showUnitText ? 1 : 0) + (showApproximation ? 1 : 0);
      if (_decorations.Children.Count != expectedCount ||
          (showUnitText && !_decorations.Children.Contains(_unit)) ||
          (showApproximation && !_decorations.Children.Contains(_approximation)))
      {
        _decorations.Children.Clear();
        if (showUnitText)
        {
          _decorations.Children.Add(_unit);
        }

        if (showApproximation)
        {
          _decorations.Children.Add(_approximation);
        }

        DockPanel.SetDock(_text, Dock.Right);
        _decorations.Children.Add(_text);
      }
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
      base.OnAttachedToVisualTree(e);
      _attached = true;
      UpdateBrushSubscription();
      UpdateForegrounds();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
      // Unsubscribing on detach stops brush changes from reaching a control outside the tree.
      // Attaching resubscribes and refreshes colors that changed meanwhile.
      _attached = false;
      _brushObserver?.Dispose();
      _brushObserver = null;
      base.OnDetachedFromVisualTree(e);
    }

    private void UpdateBrushSubscription()
    {
      // A subscription is needed only when the shade is derived from a solid Foreground's color. A
      // brush that is not an AvaloniaObject yields no source and no subscription.
      AvaloniaObject source = _attached && _doShading && ShadedForeground is null &&
          Foreground is ISolidColorBrush ? Foreground as AvaloniaObject : null;

      // The same brush as before keeps the existing observer.
      if (ReferenceEquals(source, _brushObserver?.Source))
      {
        return;
      }

      _brushObserver?.Dispose();
      _brushObserver = source is null ? null : new BrushObserver(source, this);
    }

    // Watches the effective foreground brush so recoloring it re-derives the
    // shade even though Foreground reference-equality never changes.
    private sealed class BrushObserver : IDisposable
    {
      /// <summary>
      /// Weak so that a long-lived shared brush does not keep this control alive. Once the control
      /// is collected, the next brush change unsubscribes.
      /// </summary>
      private readonly WeakReference<DecimalBlock> _owner;

      public AvaloniaObject Source { get; }

      public BrushObserver(AvaloniaObject source, DecimalBlock owner)
      {
        Source = source;
        _owner = new WeakReference<DecimalBlock>(owner);
        Source.PropertyChanged += OnInvalidated;
      }

      private void OnInvalidated(object sender, AvaloniaPropertyChangedEventArgs e)
      {
        if (_owner.TryGetTarget(out DecimalBlock block))
        {
          block.UpdateForegrounds();
        }
        else
        {
          Dispose();
        }
      }

      public void Dispose() => Source.PropertyChanged -= OnInvalidated;
    }
  }
}
