using CommunityToolkit.Mvvm.Input;

namespace TEMImage.Shared.UI.ColorScale;

/// <summary>What a colour-scale menu binds to: the range command, the flip state and the selected palette.</summary>
public interface IColorScaleMenuHost
{
    IAsyncRelayCommand SetMinMaxCommand { get; }
    bool IsColorMapFlipped { get; }
    bool IsJetPaletteSelected { get; }
    bool IsTurboPaletteSelected { get; }
    bool IsGistNcarPaletteSelected { get; }
    bool IsRainbowPaletteSelected { get; }
    bool IsCertR1PaletteSelected { get; }
    bool IsViridisPaletteSelected { get; }
}
