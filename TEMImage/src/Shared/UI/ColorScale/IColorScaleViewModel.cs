using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.UI.ColorScale;

/// <summary>The colour scale shared by the model plots and maps: range, palette, unit and ticks.</summary>
public interface IColorScaleViewModel : INotifyPropertyChanged
{
    string Title { get; }
    double ColorScaleMin { get; set; }
    double ColorScaleMax { get; set; }
    bool IsColorMapFlipped { get; set; }
    ColorMapKind SelectedColorMap { get; set; }
    bool UseDiscreteColorBands { get; set; }
    IBrush ColorScaleBrush { get; set; }
    OxyPalette CurrentPalette { get; set; }
    ModelUnit DisplayUnit { get; set; }
    ObservableCollection<ColorScaleTick> ColorScaleTicks { get; }
    bool IsJetPaletteSelected { get; }
    bool IsTurboPaletteSelected { get; }
    bool IsGistNcarPaletteSelected { get; }
    bool IsRainbowPaletteSelected { get; }
    bool IsCertR1PaletteSelected { get; }
    bool IsViridisPaletteSelected { get; }
    IRelayCommand FlipColorMapCommand { get; }
    LinearColorAxis CreateColorAxis();
    void UpdateColorAxis(LinearColorAxis colorAxis);
    (double Min, double Max) GetDisplayRange();
}
