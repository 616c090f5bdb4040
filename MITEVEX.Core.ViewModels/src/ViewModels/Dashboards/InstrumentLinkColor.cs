namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public enum InstrumentLinkColor
{
    /// <summary>
    /// None is zero, so it is the default value.
    /// </summary>
    None,
    Red,
    Blue,
    Green,
    Yellow,
    Purple,
    Orange,
    Pink,
    Teal,
    Brown,
    Cyan,
    Magenta,
    Black,

    // The names other parts of the program give the unlinked value.
    White = None,
    NoLink = None
}
