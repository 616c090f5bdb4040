namespace MITEVEX.Models.Enums
{
    /// <summary>
    /// Values rise with urgency, so priorities can be compared numerically.
    /// </summary>
    public enum BannerPriority
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Urgent = 4,

        // Names other parts of the program give these values, and values only they use.
        Critical = Urgent,
        Important = High,
        Warning_3 = High,
        Warning_4 = Urgent,
        Error_3 = High,
        Error_4 = Urgent
    }
}
