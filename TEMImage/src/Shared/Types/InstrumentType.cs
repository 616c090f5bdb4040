namespace TEMImage.Shared.Types;

/// <summary>Instrument that recorded a project; the names are the instrument types written in .stb headers.</summary>
public enum InstrumentType
{
    Unknown = 0,
    Undefined = Unknown,
    TEM,
    tTEM,
    sTEM,
    sTEMp,
    xTEM,
    floatTEM,
    dTEM,
    TEM2Go,
}
