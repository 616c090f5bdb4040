// Stand-in for the Lupus inversion engine, the external program TEMImage's inversion starts as
//   LupusEngine <key> <input.json> <settings.json> -o <output.json> [extra arguments]
// The real engine can't be had. This one reads the model positions of input.json and gives each a
// layered model computed plainly from its own data: every gate's late-time apparent resistivity is
// placed at its diffusion depth, and the model's layers move from the start model towards those
// values over the iterations, which it logs to <output>_ite.log and <output>.log as the engine does.
// It writes output.json in the engine's form ({ "Inversion_Result": ... }) with the forward
// response of each gate, the data misfit and a depth of investigation. A failure is written to
// <output>.err and ends with exit code 1. The key and the settings file are taken but not needed.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 5 || args[3] != "-o")
{
    Console.Error.WriteLine("usage: LupusEngine <key> <input.json> <settings.json> -o <output.json>");
    return 2;
}

var outputPath = args[4];
try
{
    var input = JsonNode.Parse(File.ReadAllText(args[1]))!.AsObject();
    LupusEngine.Inversion.Run(input, outputPath);
    return 0;
}
catch (Exception ex)
{
    File.WriteAllText(Path.ChangeExtension(outputPath, ".err"), "ERROR: " + ex.Message + Environment.NewLine);
    return 1;
}

namespace LupusEngine
{
    internal static class Inversion
    {
        private const double Mu0 = 4e-7 * Math.PI;
        private const int DefaultIterations = 10;

        /// <summary>A gate of a data set: centre time, measured value, relative std and diffusion depth.</summary>
        private sealed record Gate(double Time, double Data, double Std, double ApparentResistivity, double Depth);

        public static void Run(JsonObject input, string outputPath)
        {
            var positions = input["Model_position"]?.AsArray() ?? throw new InvalidDataException("input has no Model_position");
            var settings = input["Lupus_Settings"]?.AsObject() ?? new JsonObject();
            int maxIterations = (int?)settings["IteMax"] is int ite and > 0 ? ite : DefaultIterations;
            double doiMax = (double?)settings["DOIdepthMax"] ?? 0;

            var stations = positions.Select(p => new Station(p!.AsObject())).ToList();
            if (stations.Count == 0)
                throw new InvalidDataException("input has no model positions");

            var folder = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
            var iterationLogPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(outputPath) + "_ite.log");
            using var iterationLog = new StreamWriter(iterationLogPath) { AutoFlush = true };
            using var runLog = new StreamWriter(Path.ChangeExtension(outputPath, ".log")) { AutoFlush = true };
            const string header = "Iteration DataMisfit Prior Vertical Lateral RelChange TotalAbs Time";
            runLog.WriteLine($"Lupus engine stand-in: {stations.Count} model positions, at most {maxIterations} iterations");
            iterationLog.WriteLine(header);
            runLog.WriteLine(header);

            double previousTotal = double.NaN;
            (double Data, double Vertical, double Lateral) norms = default;
            for (int iteration = 1; iteration <= maxIterations; iteration++)
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Each iteration closes half of what is left between the start model and the data.
                double step = 1 - Math.Pow(0.5, iteration);
                foreach (var station in stations)
                    station.Update(step);
                norms = (stations.Average(s => s.Misfit()), stations.Average(s => s.VerticalRoughness()), LateralRoughness(stations));
                double total = norms.Data + norms.Vertical + norms.Lateral;
                double change = double.IsNaN(previousTotal) ? 1 : Math.Abs(previousTotal - total) / Math.Max(previousTotal, 1e-12);
                var line = iteration.ToString(CultureInfo.InvariantCulture) + " " + string.Join(" ",
                    new[] { norms.Data, 0, norms.Vertical, norms.Lateral, change, total, clock.Elapsed.TotalSeconds }
                        .Select(v => v.ToString("G6", CultureInfo.InvariantCulture)));
                iterationLog.WriteLine(line);
                runLog.WriteLine(line);
                previousTotal = total;
                if (change < 1e-4)
                    break;
            }

            var result = new JsonObject
            {
                ["Lupus_Settings"] = settings.DeepClone(),
                ["Model_position"] = new JsonArray(stations.Select(s => (JsonNode)s.ToResult(doiMax)).ToArray()),
                ["N_Layer"] = input["N_Layer"]?.DeepClone(),
                ["Smooth_model"] = input["Smooth_model"]?.DeepClone(),
                ["TxHeight_inv"] = input["TxHeight_inv"]?.DeepClone(),
                ["RxTxdist_inv"] = input["RxTxdist_inv"]?.DeepClone(),
                ["IP_model"] = input["IP_model"]?.DeepClone(),
                ["EPSG"] = input["EPSG"]?.DeepClone(),
                ["ParTypes_InUse"] = new JsonArray(1, 2),
                ["Norm_Data"] = norms.Data,
                ["Norm_PriorCon"] = 0.0,
                ["Norm_VerticalCon"] = norms.Vertical,
                ["Norm_LateralCon"] = norms.Lateral,
                ["Norm_Total"] = norms.Data + norms.Vertical + norms.Lateral,
            };
            File.WriteAllText(outputPath, new JsonObject { ["Inversion_Result"] = result }.ToJsonString());
            runLog.WriteLine("Inversion finished");
        }

        /// <summary>Mean squared log-resistivity step between neighbouring positions, layer by layer.</summary>
        private static double LateralRoughness(IReadOnlyList<Station> stations)
        {
            var steps = stations.Zip(stations.Skip(1))
                .SelectMany(pair => pair.First.Resistivities.Zip(pair.Second.Resistivities, (a, b) => Math.Pow(Math.Log10(a) - Math.Log10(b), 2)))
                .ToList();
            return steps.Count == 0 ? 0 : steps.Average();
        }

        /// <summary>
        /// One model position: its start model, its gates and the model being fitted to them.
        /// </summary>
        private sealed class Station
        {
            private readonly JsonObject _position;
            private readonly double[] _start;
            private readonly double[] _thicknesses;
            private readonly double[] _centres;
            private readonly double[] _target;
            private readonly List<(JsonObject DataSet, List<Gate> Gates)> _dataSets = [];

            public double[] Resistivities { get; private set; }

            public Station(JsonObject position)
            {
                _position = position;
                var start = position["Model_start"]!.AsObject();
                _start = start["Res"]!.AsArray().Select(v => (double)v!).ToArray();
                _thicknesses = start["Thk"]!.AsArray().Select(v => (double)v!).ToArray();
                if (_start.Length == 0 || _start.Any(r => !(r > 0)))
                    throw new InvalidDataException("a start model needs positive resistivities");
                _centres = new double[_start.Length];
                double top = 0;
                for (int layer = 0; layer < _start.Length; layer++)
                {
                    double thickness = layer < _thicknesses.Length ? _thicknesses[layer] : (_thicknesses.LastOrDefault(1) * 2);
                    _centres[layer] = top + thickness / 2;
                    top += thickness;
                }

                foreach (var node in position["DataSet"]?.AsArray() ?? [])
                {
                    var dataSet = node!.AsObject();
                    double[] data = Values(dataSet, "dBdt_Inp"), std = Values(dataSet, "Std_Inp");
                    double[] open = Values(dataSet, "Time_Open"), close = Values(dataSet, "Time_Close");
                    var gates = new List<Gate>();
                    for (int i = 0; i < Math.Min(Math.Min(data.Length, std.Length), Math.Min(open.Length, close.Length)); i++)
                    {
                        double time = Math.Sqrt(Math.Abs(open[i] * close[i]));
                        double rho = ApparentResistivity(time, data[i]);
                        gates.Add(new Gate(time, data[i], std[i], rho, double.IsFinite(rho) ? Math.Sqrt(time * rho / Mu0) : double.NaN));
                    }
                    _dataSets.Add((dataSet, gates));
                }

                // The model the data point to: at each layer centre, the apparent resistivity of the
                // gates around that depth, interpolated in log space and held past the first and
                // last gate.
                var usable = _dataSets.SelectMany(d => d.Gates).Where(g => double.IsFinite(g.Depth)).OrderBy(g => g.Depth).ToList();
                _target = usable.Count == 0
                    ? (double[])_start.Clone()
                    : _centres.Select(depth => Math.Pow(10, Interpolate(usable.Select(g => g.Depth).ToList(),
                        usable.Select(g => Math.Log10(g.ApparentResistivity)).ToList(), depth))).ToArray();
                Resistivities = (double[])_start.Clone();
            }

            public void Update(double step) =>
                Resistivities = _start.Zip(_target, (s, t) => Math.Pow(10, Math.Log10(s) + step * (Math.Log10(t) - Math.Log10(s)))).ToArray();

            /// <summary>Root mean square of the gates' misfit in units of their relative std.</summary>
            public double Misfit()
            {
                var residuals = _dataSets.SelectMany(d => d.Gates).Where(g => double.IsFinite(g.Depth))
                    .Select(g => (Forward(g) - g.Data) / (Math.Max(g.Std, 1e-3) * Math.Abs(g.Data))).ToList();
                return residuals.Count == 0 ? 0 : Math.Sqrt(residuals.Average(r => r * r));
            }

            public double VerticalRoughness()
            {
                var steps = Resistivities.Zip(Resistivities.Skip(1), (a, b) => Math.Pow(Math.Log10(a) - Math.Log10(b), 2)).ToList();
                return steps.Count == 0 ? 0 : steps.Average();
            }

            public JsonObject ToResult(double doiMax)
            {
                var depths = new List<double>();
                double depth = 0;
                foreach (var thickness in _thicknesses)
                    depths.Add(depth += thickness);
                var gateDepths = _dataSets.SelectMany(d => d.Gates).Select(g => g.Depth).Where(double.IsFinite).ToList();
                double doi = gateDepths.Count == 0 ? 0 : gateDepths.Max();
                if (doiMax > 0)
                    doi = Math.Min(doi, doiMax);

                var result = new JsonObject();
                foreach (var key in new[] { "XYZ", "Time", "LineNum", "StaNum", "LineId", "LineProfileCoordinate", "GlobalProfileCoordinate", "UsedStationIds" })
                    result[key] = _position[key]?.DeepClone();
                result["Model_result"] = new JsonObject
                {
                    ["Res"] = new JsonArray(Resistivities.Select(r => (JsonNode)r).ToArray()),
                    ["Thk"] = new JsonArray(_thicknesses.Select(t => (JsonNode)t).ToArray()),
                    ["Dep"] = new JsonArray(depths.Select(d => (JsonNode)d).ToArray()),
                };
                result["DataFit"] = Misfit();
                result["DOI"] = doi;
                result["DataSet"] = new JsonArray(_dataSets.Select(d => (JsonNode)new JsonObject
                {
                    ["dBdt_Inp"] = d.DataSet["dBdt_Inp"]?.DeepClone(),
                    ["Std_Inp"] = d.DataSet["Std_Inp"]?.DeepClone(),
                    ["Time_Open"] = d.DataSet["Time_Open"]?.DeepClone(),
                    ["Time_Close"] = d.DataSet["Time_Close"]?.DeepClone(),
                    ["dBdt_Fwr"] = new JsonArray(d.Gates.Select(g => (JsonNode)(double.IsFinite(g.Depth) ? Forward(g) : g.Data)).ToArray()),
                    ["StationId"] = d.DataSet["StationId"]?.DeepClone(),
                    ["MomentType"] = d.DataSet["MomentType"]?.DeepClone(),
                }).ToArray());
                return result;
            }

            /// <summary>The gate's response over the current model: the late-time decay of the resistivity at its depth.</summary>
            private double Forward(Gate gate)
            {
                double rho = Math.Pow(10, Interpolate(_centres, Resistivities.Select(Math.Log10).ToList(), gate.Depth));
                return Math.CopySign(LateTimeDecay(gate.Time, rho), gate.Data);
            }

            private static double[] Values(JsonObject node, string key) =>
                node[key]?.AsArray().Select(v => (double)v!).ToArray() ?? [];
        }

        /// <summary>
        /// Late-time apparent resistivity of a unit-moment central loop:
        /// rho = mu0 / (4 pi t) * (2 mu0 / (5 t |dB/dt|))^(2/3).
        /// </summary>
        private static double ApparentResistivity(double time, double dbdt)
        {
            double rho = Mu0 / (4 * Math.PI * time) * Math.Pow(2 * Mu0 / (5 * time * Math.Abs(dbdt)), 2.0 / 3.0);
            return double.IsFinite(rho) && rho > 0 ? rho : double.NaN;
        }

        /// <summary>The inverse of <see cref="ApparentResistivity"/>: |dB/dt| of a half-space of resistivity rho at time t.</summary>
        private static double LateTimeDecay(double time, double rho) =>
            2 * Mu0 / (5 * time) * Math.Pow(Mu0 / (4 * Math.PI * time * rho), 1.5);

        /// <summary>Linear interpolation of ys over ascending xs, held constant outside them.</summary>
        private static double Interpolate(IReadOnlyList<double> xs, IReadOnlyList<double> ys, double x)
        {
            if (x <= xs[0]) return ys[0];
            for (int i = 1; i < xs.Count; i++)
            {
                if (x <= xs[i])
                {
                    double span = xs[i] - xs[i - 1];
                    return span <= 0 ? ys[i] : ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / span;
                }
            }
            return ys[^1];
        }
    }
}
