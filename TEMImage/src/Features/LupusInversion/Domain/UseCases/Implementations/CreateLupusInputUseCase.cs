/*
 * Turns stacked station soundings into one inversion input: stations are filtered by the selected
 * transmitter moment, grouped by line, station number and file, and each group with usable gates
 * becomes a model position with a start model and constraint values. Protocol values are converted
 * once into an InputProtocol, whose arrays are shared by every dataset built from it.
 * CreateInversionInput calls CreateModelPositions, which calls the private CreateLupusDatasets for
 * each group. Positions, times and profile coordinates are averaged per group. A single EPSG code
 * is carried for the whole input, and mismatches are only logged.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System;
using System.Linq;

using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations
{
    public class CreateLupusInputUseCase : ICreateLupusInputUseCase
    {
        /// <summary>
        /// Shared by all instances; CreateInversionInput starts it first and logs it last, filling
        /// {ModelCount} with the number of model positions built.
        /// </summary>
        private static readonly TimingMetric InputPreparationMetric = new(
            "LupusInversion",
            "input_preparation",
            "Prepared the inversion input for {ModelCount} models",
            LogLevel.Debug,
            TimeSpan.FromSeconds(5));

        /// <summary>
        /// Builds the layer thicknesses that every model position in a run shares.
        /// </summary>
        private readonly ICalculateThicknessesUseCase _calculateThicknessesUseCase;
        private readonly ILogger<CreateLupusInputUseCase> _logger;

        /// <summary>
        /// Protocol values converted once through LupusInputPrecision so each dataset reuses the
        /// same arrays. Because those arrays are shared, a caller that needs a changed copy must
        /// clone it first, as GetRxCoilPosition does.
        /// </summary>
        private sealed class InputProtocol
        {
            public InputProtocol(Protocol protocol)
            {
                this.Source = protocol;
                this.Low = new MomentValues(
                    protocol.LowMomentGateOpenTimes,
                    protocol.LowMomentGateCloseTimes,
                    protocol.LowMomentWaveformTime,
                    protocol.LowMomentWaveformAmplitude,
                    protocol.LowMomentPeriodTime);
                this.High = new MomentValues(
                    protocol.HighMomentGateOpenTimes,
                    protocol.HighMomentGateCloseTimes,
                    protocol.HighMomentWaveformTime,
                    protocol.HighMomentWaveformAmplitude,
                    protocol.HighMomentPeriodTime);
                this.CutOffFrequencies = AsFloats(protocol.FilterCutOffs);
                this.TxLoopArea = LupusInputPrecision.AsFloat(protocol.TxCoilArea);
                this.RxCoilPosition = AsFloats(protocol.RxCoilPosition);
                this.TxLoopPosition = AsFloats(protocol.TxCoilPosition);
                // TxXYLength holds the X and Y side lengths of the transmitter loop, and each half
                // becomes a corner coordinate after LoopCorner. A 40 by 20 loop gives 20 and 10
                // before LoopCorner.
                var halfTxLoopX = LupusInputPrecision.LoopCorner(protocol.TxXYLength[0] / 2);
                var halfTxLoopY = LupusInputPrecision.LoopCorner(protocol.TxXYLength[1] / 2);
                // The corners are listed in one turn around a loop centred on the origin: (+x,+y),
                // (-x,+y), (-x,-y), (+x,-y). For the 40 by 20 loop this is (20,10), (-20,10),
                // (-20,-10), (20,-10), before LoopCorner.
                this.TxLoopCornersX = new[] { halfTxLoopX, -halfTxLoopX, -halfTxLoopX, halfTxLoopX };
                this.TxLoopCornersY = new[] { halfTxLoopY, halfTxLoopY, -halfTxLoopY, -halfTxLoopY };
            }

            public Protocol Source { get; }

            public MomentValues Low { get; }

            public MomentValues High { get; }

            public double[] CutOffFrequencies { get; }

            public double TxLoopArea { get; }

            public double[] RxCoilPosition { get; }

            public double[] TxLoopPosition { get; }

            public double[] TxLoopCornersX { get; }

            public double[] TxLoopCornersY { get; }

            /// <summary>
            /// Returns the shared protocol position unless the instrument is TEM2Go and the
            /// measured distance is finite and positive. A null, NaN, infinite, zero or negative
            /// distance keeps the protocol value.
            /// </summary>
            public double[] GetRxCoilPosition(double? measuredDistance)
            {
                if (Source.InstrumentType != InstrumentType.TEM2Go ||
                    !measuredDistance.HasValue ||
                    !double.IsFinite(measuredDistance.Value) ||
                    measuredDistance.Value <= 0)
                {
                    return RxCoilPosition;
                }

                // Clone before writing, because RxCoilPosition is the array shared by every
                // dataset; changing it in place would move the receiver for every other station.
                var position = (double[])RxCoilPosition.Clone();
                // Only the X offset is replaced, and it keeps the side of the protocol value. A
                // protocol X of -10 with a measured 12.5 gives -12.5.
                position[0] = Math.CopySign(measuredDistance.Value, position[0]);
                return position;
            }

            public static double[] AsFloats(IEnumerable<double> values) => values.Select(LupusInputPrecision.AsFloat).ToArray();
        }

        /// <summary>
        /// Gate times and waveform for one transmitter moment, picked per station by its
        /// TransmitterMoment.
        /// </summary>
        private sealed class MomentValues
        {
            public MomentValues(
                IEnumerable<double> open,
                IEnumerable<double> close,
                IEnumerable<double> waveformTime,
                IEnumerable<double> waveformAmplitude,
                double periodTime)
            {
                Open = InputProtocol.AsFloats(open);
                Close = InputProtocol.AsFloats(close);
                // Waveform times are copied as they are; the other arrays pass through AsFloat.
                WaveformTime = waveformTime.ToArray();
                WaveformAmplitude = InputProtocol.AsFloats(waveformAmplitude);
                PeriodTime = periodTime;
            }

            public double[] Open { get; }

            public double[] Close { get; }

            public double[] WaveformTime { get; }

            public double[] WaveformAmplitude { get; }

            public double PeriodTime { get; }
        }

        public CreateLupusInputUseCase(ICalculateThicknessesUseCase calculateThicknessesUseCase, ILogger<CreateLupusInputUseCase> logger)
        {
            _calculateThicknessesUseCase = calculateThicknessesUseCase;
            _logger = logger;
        }

        /// <summary>
        /// Creates an inversion input from the specified stations and settings.
        /// </summary>
        public InversionInput CreateInversionInput(IEnumerable<StationStack> stations, ILupusRunSettings settings, Protocol protocol)
        {
            var timing = InputPreparationMetric.Start();
            _logger.LogDebug("Creating inversion input with maximum iterations {MaximumIterations}, {NumberOfLayers} layers, moment selection {MomentSelection}", settings.MaximumIterations, settings.NumberOfLayers, settings.MomentSelection);

            // LMOnly and HMOnly keep only that moment; any other selection keeps all stations.
            stations = settings.MomentSelection switch
            {
                MomentSelection.LMOnly => stations.Where(s => s.TransmitterMoment == MomentType.Low),
                MomentSelection.HMOnly => stations.Where(s => s.TransmitterMoment == MomentType.High),
                _ => stations
            };

            // Materialised so the filter runs once, and the emptiness check and later grouping see
            // the same list.
            stations = stations.ToList();
            // Checked before any settings are built, so a moment with no stations fails here with
            // its own message.
            if (!stations.Any())
            {
                throw new InvalidOperationException("No stations match the selected moment.");
            }

            double doiMaxDepth = InversionSettingsDefaultsHelperUseCase.CalculateDoiMaxDepth(
                protocol.InstrumentType,
                settings.LastLayerBoundary);

            // A setting of zero or less falls back to a default: SCIMaxDistance to the instrument
            // default, and the auto-scale power to 1. For example, a power of 0 becomes 1.
            var lupusSettings = new LupusSettings
            {
                LogData = settings.DataSpace == DataSpace.Logarithmic,
                SCIConstraints = settings.InversionConstraintMode == ConstraintMode.SCI,
                SCIMaxDistance = settings.SciMaxDistance > 0
                    ? settings.SciMaxDistance
                    : InversionSettingsDefaultsHelperUseCase.CalculateSciMaxDistance(protocol.InstrumentType),
                LateralConstraintsAutoScale = settings.LateralConstraintAutoScale,
                LateralConstraintsAutoScalePower = settings.LateralConstraintAutoScalePower > 0
                    ? settings.LateralConstraintAutoScalePower
                    : 1,
                LateralConstrainedElevationReference = settings.LateralConstraintElevationRef,
                NormTypeLateralConstraints = (int)settings.LateralConstraintNormType,
                NormTypeVerticalConstraints = (int)settings.VerticalConstraintNormType,
                DoiMaxDepth = doiMaxDepth,
                NumberOfThreads = settings.MaxNumberOfProcesses,
                MaximumIterations = settings.MaximumIterations,
            };

            // LogData was set from a comparison just above, so it always has a value here.
            var (modelPositions, epsg) = CreateModelPositions(stations, protocol, settings, lupusSettings.LogData!.Value);
            // Groups with no usable gates were dropped, so an empty list means no station had any
            // usable data.
            if (modelPositions.Count == 0)
            {
                throw new InvalidOperationException("No valid stations/datasets after filtering dB/dt and Std.");
            }

            // Null only when every group with data had no EPSG code.
            if (!epsg.HasValue)
            {
                throw new InvalidOperationException("No valid stations/datasets after filtering dB/dt and Std.");
            }

            // Set after the positions exist, because the default reference distance is computed
            // from them.
            lupusSettings.LCReferenceDistance = settings.LateralConstraintRefDistance > 0
                ? settings.LateralConstraintRefDistance
                : InversionSettingsDefaultsHelperUseCase.CalculateLateralConstraintRefDistance(
                    protocol.InstrumentType,
                    modelPositions);

            timing.Log(_logger, modelPositions.Count);
            // Each run is a smooth, non-IP model that does not invert for Rx-Tx distance or Tx
            // height.
            return new InversionInput
            {
                LupusSettings = lupusSettings,
                ModelPositions = modelPositions,
                NumberOfLayers = settings.NumberOfLayers,
                IsSmoothModel = true,
                IsIpModel = false,
                InvertUsingRxTxDistance = false,
                InvertUsingTxHeight = false,
                EPSG = epsg.Value
            };
        }

        /// <summary>
        /// Creates model positions from grouped stations and the protocol settings.
        /// </summary>
        public (ICollection<ModelPosition> modelPositions, int? epsg) CreateModelPositions(IEnumerable<StationStack> stations, Protocol protocol, ILupusRunSettings settings, bool logData)
        {
            // One entry per group that keeps at least one dataset, in grouping order.
            var modelPositions = new List<ModelPosition>();

            // Calculate thicknesses
            var thicknesses = _calculateThicknessesUseCase.CalculateThicknesses(
                settings.NumberOfLayers,
                settings.FirstLayerThickness,
                settings.LastLayerBoundary);

            // Create initial resistivities
            var resistivities = Enumerable.Repeat(settings.StartResistivity ?? 40, settings.NumberOfLayers).ToArray();

            // One value per thickness, sized from the thickness list, while the lateral array
            // below has one per resistivity.
            var verticalConstraintResistivities = Enumerable.Repeat(
                settings.VerticalConstraints.ResolveVerticalConstraintValue(
                    settings.InversionConstraintMode,
                    settings.VerticalConstraintFactor),
                thicknesses.Count).ToArray();

            var lateralConstraintResistivities = Enumerable.Repeat(
                settings.LateralConstraints.ResolveLateralConstraintValue(
                    settings.InversionConstraintMode,
                    settings.LateralConstraintFactor),
                resistivities.Length).ToArray();

            // Group stations by line, station number and file
            var groupedStations = stations.GroupBy(s => (s.LineId, s.StationNumber, s.FileId));

            // Takes the first non-null EPSG among groups with data. Later differences, including
            // null, only log a warning, and the first code is kept.
            int? allStationEpsg = null;
            // Built once so every group's datasets share the same converted protocol arrays.
            var protocolInput = new InputProtocol(protocol);
            foreach (var group in groupedStations)
            {
                var datasetData = CreateLupusDatasets(group.ToList(), protocolInput, logData);
                var firstStation = group.First();

                // A group whose stations all lacked usable gates adds no model position and does
                // not affect the EPSG.
                if (datasetData.Datasets.Count != 0)
                {
                    // A new array is made for each group, so one group's start model never changes
                    // another's.
                    if (!settings.StartResistivity.HasValue)
                    {
                        // If no start resistivity is set, use the median apparent resistivity at this location as start resistivity
                        resistivities = Enumerable.Repeat(
                            LupusInputPrecision.StartResistivity(datasetData.Datasets.MedianApparentResistivity()),
                            settings.NumberOfLayers).ToArray();
                    }

                    // Create model position
                    var modelPosition = new ModelPosition
                    {
                        Position = datasetData.Position,
                        LineNumber = firstStation.LineNumber,
                        LineId = group.Key.LineId,
                        StationNumber = group.Key.StationNumber,
                        StartModel = new Model
                        {
                            Resistivities = resistivities,
                            Thicknesses = thicknesses
                        },
                        Datasets = datasetData.Datasets.ToList(),
                        UsedStationIds = datasetData.Datasets.Select(d => d.StationId).ToList(),
                        VerticalConstraintResistivities = verticalConstraintResistivities,
                        LateralConstraintResistivities = lateralConstraintResistivities,
                        GlobalProfileCoordinate = datasetData.GlobalProfileCoordinate,
                        LineProfileCoordinate = datasetData.LineProfileCoordinate,
                        Time = datasetData.Time
                    };

                    modelPositions.Add(modelPosition);

                    if (!allStationEpsg.HasValue)
                    {
                        allStationEpsg = datasetData.EPSG;
                    }
                    else if (allStationEpsg != datasetData.EPSG)
                    {
                        _logger.LogWarning("Stations are not in the same coordinate zone: station {StationNumber} on line {LineId} has EPSG {Epsg}, expected {ExpectedEpsg}", group.Key.StationNumber, group.Key.LineId, datasetData.EPSG, allStationEpsg);
                    }
                }
            }

            return (modelPositions, allStationEpsg);
        }

        /// <summary>
        /// Creates a dataset from a group of stations measured at the same location
        /// </summary>
        public DatasetCollection CreateLupusDatasets(ICollection<StationStack> groupedStations, Protocol protocol, bool logData)
        {
            return CreateLupusDatasets(groupedStations, new InputProtocol(protocol), logData);
        }

        /// <summary>
        /// Averages position, time and profile coordinates over only the stations that yield a
        /// dataset.
        /// </summary>
        private DatasetCollection CreateLupusDatasets(ICollection<StationStack> groupedStations, InputProtocol protocol, bool logData)
        {
            int capacity = groupedStations.Count();
            double globalProfileCoordinate = 0;
            // Remains null unless some station has a line profile coordinate, and the result then
            // carries null.
            double? lineProfileCoordinateSum = null;
            int lineProfileCoordinateCount = 0;
            var dataSets = new List<DataSet>(capacity);
            double position0 = 0, position1 = 0, position2 = 0;
            var stationTimes = new List<DateTime>();
            int? allStationEpsg = null;

            foreach (var s in groupedStations)
            {
                // Any moment other than Low or High throws and aborts the whole input.
                MomentValues moment = s.TransmitterMoment switch
                {
                    MomentType.Low => protocol.Low,
                    MomentType.High => protocol.High,
                    _ => throw new Exception("Unsupported moment, only supports 0(low) and 1(high)"),
                };

                // Keep every source row that was actually measured.
                var validIndexes = Enumerable.Range(
                    0,
                    Math.Min(
                        Math.Min(s.dBdt.Count, s.Std.Count),
                        Math.Min(
                            s.Filtered.Count,
                            Math.Min(moment.Open.Length, moment.Close.Length)
                        )
                    )
                ).Where(i => InversionGate.IsUsable(s.Filtered[i], s.dBdt[i], s.Std[i])).ToArray();

                var dBdtValues = validIndexes.Select(i => LupusInputPrecision.AsFloat(s.dBdt[i])).ToArray();
                var stdValues = validIndexes.Select(i => LupusInputPrecision.AsFloat(s.Std[i])).ToArray();
                var timeOpenValues = validIndexes.Select(i => moment.Open[i]).ToArray();
                var timeCloseValues = validIndexes.Select(i => moment.Close[i]).ToArray();

                // A station with no usable gates is skipped entirely and does not count toward the
                // averages.
                if (dBdtValues.Length == 0)
                {
                    continue;
                }

                // A single zero or negative value in log mode throws and aborts the whole input
                // instead of skipping the station.
                if (logData && dBdtValues.Any(d => d <= 0))
                {
                    throw new InvalidOperationException("Negative dB/dt values found in log mode");
                }

                // A new filter object per dataset, but all of them share the protocol's cut-off
                // array.
                var lp = new LpFilter()
                {
                    FilterCount = protocol.CutOffFrequencies.Length,
                    CutOffFrequencies = protocol.CutOffFrequencies,
                };

                var geometry = new RxTxGeometry
                {
                    TxLoopArea = protocol.TxLoopArea,
                    RxCoilPosition = protocol.GetRxCoilPosition(s.RxTxDistance),
                    TxLoopPosition = protocol.TxLoopPosition,
                    TxLoopCornersX = protocol.TxLoopCornersX,
                    TxLoopCornersY = protocol.TxLoopCornersY
                };

                var dataset = new DataSet
                {
                    DBdtInput = dBdtValues,
                    StdInput = stdValues,
                    TimeOpen = timeOpenValues,
                    TimeClose = timeCloseValues,
                    ResponseType = 2,
                    GateShape = s.ReceiverChannel == ChannelType.A ? protocol.Source.GateShapeChannelA : protocol.Source.GateShapeChannelB,
                    GateShapePar1 = s.ReceiverChannel == ChannelType.A ? protocol.Source.GateShapeChannelAParameter1 : protocol.Source.GateShapeChannelBParameter1,
                    LowPassFilter = lp,
                    Waveform = new Waveform
                    {
                        Time = moment.WaveformTime,
                        Amplitude = moment.WaveformAmplitude,
                        PeriodTime = moment.PeriodTime
                    },
                    Geometry = geometry,
                    StationId = s.StationId,
                    MomentType = s.TransmitterMoment
                };

                // Sums are divided by the dataset count after the loop to give the mean position.
                position0 += s.UtmX;
                position1 += s.UtmY;
                position2 += s.UtmZ;
                stationTimes.Add(s.Time);

                // Sum calculated profile coordinate
                globalProfileCoordinate += s.GlobalProfileCoordinate;
                if (s.LineProfileCoordinate.HasValue)
                {
                    lineProfileCoordinateSum = (lineProfileCoordinateSum ?? 0) + s.LineProfileCoordinate.Value;
                    lineProfileCoordinateCount++;
                }

                // Same rule as in CreateModelPositions: the first non-null code is kept and later
                // differences are only logged.
                if (!allStationEpsg.HasValue)
                {
                    allStationEpsg = s.EPSG;
                }
                else if (allStationEpsg != s.EPSG)
                {
                    _logger.LogWarning("Stations are not in the same coordinate zone: station {StationId} has EPSG {Epsg}, expected {ExpectedEpsg}", s.StationId, s.EPSG, allStationEpsg);
                }

                dataSets.Add(dataset);
            }

            int count = dataSets.Count;
            // An empty result has position 0,0,0, a default time and no EPSG; CreateModelPositions
            // skips it.
            if (count == 0)
            {
                return new DatasetCollection
                {
                    Datasets = dataSets,
                    Position = new double[3],
                    Time = default,
                    GlobalProfileCoordinate = 0
                };
            }
            position0 /= count;
            position1 /= count;
            position2 /= count;

            //Use the average timestamp for the stack
            var baseTicks = stationTimes.Min(t => t.Ticks);
            var averageTime = new DateTime(baseTicks + (long)stationTimes.Average(t => t.Ticks - baseTicks));

            // Divided by all datasets, so a station without a global coordinate counts as 0.
            globalProfileCoordinate /= count;
            if (lineProfileCoordinateCount > 0)
            {
                // Divided only by stations that had a value. Values 100 and 110 with a third
                // station missing give 105.
                lineProfileCoordinateSum /= lineProfileCoordinateCount;
            }

            return new DatasetCollection
            {
                Datasets = dataSets,
                Position = [position0, position1, position2],
                Time = averageTime,
                EPSG = allStationEpsg,
                GlobalProfileCoordinate = globalProfileCoordinate,
                LineProfileCoordinate = lineProfileCoordinateSum,
            };
        }
    }
}
