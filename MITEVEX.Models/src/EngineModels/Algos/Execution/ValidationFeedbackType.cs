/*
 * Kinds of validation feedback. Several aliases collapse onto the first values: 0 is Warning,
 * FatalWarning, Warn and Success, and 1 is Error, GeneralError, Blocker and Critical. A test for
 * Error is therefore also true for Blocker and Critical.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    public enum ValidationFeedbackType
    {
        Warning = 0,
        Error = 1,
        SystemRequirement = 2,
        NotSupported = 3,

        // Names other parts of the program give these values, and values only they use.
        Requirement = SystemRequirement,
        FatalWarning = Warning,
        GeneralError = Error,
        Blocker = Error,
        Warn = Warning,
        Critical = Error,
        Success = Warning,
        ConsideredWrong = 5,
        Ok = 6,
        Info = 7,
        InvalidBot = 8,
        CurrencyError = 9,
        VolumeError = 10,
        PausedInstrument = 11,
        MinOrderQuantityViolated = 12,
        MinOrderValueViolated = 13,
        MinValueLotSizeViolated = 14,
        Valid = 15,
        ValidationPassed = 16,
        ValidationPendingPatience = 17,
        UserDataMissing = 18,
        InstrumentDataMissing = 19
    }
}
