namespace TEMImage.Shared.Types;

/// <summary>Colour maps offered for resistivity plots and maps.</summary>
public enum ColorMapKind
{
    Jet = 0,
    Rainbow = 1,
    Turbo = 2,
    Viridis = 3,
    GistNcar = 4,
    CertR1 = 5,
}
