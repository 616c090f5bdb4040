using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Utilities;

namespace MITEVEX.Engine.Algos.Execution
{
    /// <summary>
    /// How much of an algo's total should have filled a given number of seconds after its start,
    /// rounded down to the instrument's quantity step and never outside zero and the total.
    /// </summary>
    public abstract class VolumeModel
    {
        protected readonly IAccountInstrument _accountInstrument;
        protected readonly decimal _totalQuantity;
        protected readonly int _totalTimeSpanInSeconds;

        protected VolumeModel(IAccountInstrument accountInstrument, decimal totalQuantity, int totalTimeSpanInSeconds)
        {
            _accountInstrument = accountInstrument;
            _totalQuantity = totalQuantity;
            _totalTimeSpanInSeconds = totalTimeSpanInSeconds;
        }

        protected abstract decimal GetVolume(int secondsSinceStart);

        public decimal GetRoundedVolume(int secondsSinceStart)
        {
            var volume = Math.Clamp(GetVolume(secondsSinceStart), 0m, _totalQuantity);
            return _accountInstrument.QuantityStepSize.HasValue ? _accountInstrument.RoundQuantityStepSizeDown(volume) : volume;
        }

        /// <summary>
        /// The straight line from nothing at the start to the total at the end of the span.
        /// </summary>
        protected decimal GetTargetVolume(int secondsSinceStart)
            => _totalTimeSpanInSeconds <= 0 ? _totalQuantity : _totalQuantity * secondsSinceStart / _totalTimeSpanInSeconds;
    }

    public class TargetVolumeModel : VolumeModel
    {
        public TargetVolumeModel(IAccountInstrument accountInstrument, decimal totalQuantity, int totalTimeSpanInSeconds)
            : base(accountInstrument, totalQuantity, totalTimeSpanInSeconds)
        {
        }

        protected override decimal GetVolume(int secondsSinceStart) => GetTargetVolume(secondsSinceStart);
    }

    /// <summary>
    /// The target line raised by the deviation share of the total: the most the algo may have
    /// filled. It reaches the total a deviation share of the span before the end.
    /// </summary>
    public class UpperBoundaryVolumeModel : VolumeModel
    {
        private readonly decimal _deviationPercent;

        public UpperBoundaryVolumeModel(IAccountInstrument accountInstrument, decimal deviationPercent, decimal totalQuantity, int totalTimeSpanInSeconds)
            : base(accountInstrument, totalQuantity, totalTimeSpanInSeconds)
        {
            _deviationPercent = deviationPercent;
        }

        protected override decimal GetVolume(int secondsSinceStart) => GetTargetVolume(secondsSinceStart) + _deviationPercent * _totalQuantity;
    }

    /// <summary>
    /// The target line lowered by the deviation share of the total: the least the algo must have
    /// filled. It leaves zero a deviation share of the span after the start.
    /// </summary>
    public class LowerBoundaryVolumeModel : VolumeModel
    {
        private readonly decimal _deviationPercent;

        public LowerBoundaryVolumeModel(IAccountInstrument accountInstrument, decimal deviationPercent, decimal totalQuantity, int totalTimeSpanInSeconds)
            : base(accountInstrument, totalQuantity, totalTimeSpanInSeconds)
        {
            _deviationPercent = deviationPercent;
        }

        protected override decimal GetVolume(int secondsSinceStart) => GetTargetVolume(secondsSinceStart) - _deviationPercent * _totalQuantity;
    }

    public class SmartTWAPVolumeModelsAndExpectations
    {
        public VolumeModel UpperBoundaryVolumeModel { get; set; }
        public VolumeModel TargetVolumeModel { get; set; }
        public VolumeModel LowerBoundaryVolumeModel { get; set; }
        public SmartTWAPExpectations Expectations { get; } = new SmartTWAPExpectations();
    }

    public class AdjustedDeviationLines
    {
        public decimal Upper { get; set; }
        public decimal Target { get; set; }
        public decimal Lower { get; set; }
    }

    public class TheBusyBastardInternalModel
    {
        public DateTime DateTimeUTC { get; set; }
        public int SecondsSinceStart { get; set; }
        public decimal FilledVolume { get; set; }
        public decimal FilledVolumeAbs { get; set; }
    }
}
