/*
 * Converts paired gate times and dbdt readings into apparent resistivity values, one per gate,
 * marking each unusable gate as NaN rather than failing the whole series.
 */
using NLog;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Calculations;

public static class ResistivityMath
{
    private const double Mu0 = 1.2566370614359173E-06; // magnetic permeability in vacuum
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    public static IReadOnlyList<double> ToApparentResistivity(
        IReadOnlyList<double> gateTimes,
        IReadOnlyList<double> dbdt,
        MomentType? moment = null)
    {
        // Entries beyond the shorter list's count are ignored.
        var n = Math.Min(gateTimes.Count, dbdt.Count);
        var res = new double[n];

        for (var i = 0; i < n; i++)
        {
            try
            {
                var gateTime = gateTimes[i];
                var rawDbdt  = dbdt[i];
                // The sign of dbdt is dropped, so negative readings give the same result.
                var inner    = 20.0 * Math.Abs(rawDbdt);
                var base2    = Math.Pow(inner, 2.0 / 3.0);
                var term     = Math.Pow(Mu0 / gateTime, 5.0 / 3.0);
                var rho      = Math.Pow((1.0 / Math.PI) * (term / base2), 1);

                // Zero dbdt makes base2 zero and rho infinite, which becomes NaN here, as do
                // non-positive values.
                res[i] = double.IsFinite(rho) && rho > 0 ? rho : double.NaN;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Apparent resistivity failed at gate {GateIndex} (moment {Moment})", i, moment);
                res[i] = double.NaN;
            }
        }

        return res;
    }
}
