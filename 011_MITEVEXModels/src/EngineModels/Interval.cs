namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Values rise with duration, so a numeric comparison orders intervals from OneSecond to
    /// ThreeMonths. Unknown is zero.
    /// </summary>
    public enum Interval
    {
        Unknown = 0,
        OneSecond = 1,
        OneMinute = 2,
        ThreeMinute = 3,
        FiveMinute = 4,
        TenMinute = 5,
        FifteenMinute = 6,
        ThirtyMinute = 7,
        OneHour = 8,
        TwoHours = 9,
        FourHours = 10,
        SixHours = 11,
        EightHours = 12,
        TwelveHours = 13,
        OneDay = 14,
        TwoDays = 15,
        ThreeDays = 16,
        OneWeek = 17,
        OneMonth = 18,
        ThreeMonths = 19,
    }
}
