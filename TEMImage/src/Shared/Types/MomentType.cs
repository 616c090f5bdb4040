namespace TEMImage.Shared.Types;

/// <summary>Transmitter moment of a sounding; the *Moment names are the older spelling of the same values.</summary>
public enum MomentType
{
    Low = 0,
    High = 1,
    LowMoment = Low,
    HighMoment = High,
}
