/*
 * Unit label strings shared as constants; each one is a fixed display literal.
 */
namespace TEMImage.Shared.Constants;

public static class Units
{
    public const string DBDt = "dB/dt";
    public const string VAm = "V/Am";
    public const string Vm = "V/m";
    public const string Ampere = "A";
    public const string Meter = "m";
    public const string Degree = "°";
    public const string ArcSecond = "″";
    public const string DegreesCelsius = "°C";
    public const string MetersPerSecond = "m/s";
    public const string Soundings = "soundings";
    /// <summary>
    /// Resistivity and conductivity labels; 1 Ωm resistivity equals 1000 mS/m conductivity.
    /// </summary>
    public const string OhmMeter = "Ωm";
    public const string MilliSiemensPerMeter = "mS/m";
}
