namespace MITEVEX.Core.ViewModels.ViewModels.Dialogs;

public enum DialogResult
{
    /// <summary>
    /// None is the first member, so it is the default value of a DialogResult.
    /// </summary>
    None,
    Yes,
    No,
    Cancel,

    // The names other parts of the program use for the same results: the first button, the
    // second one, and closing without either. Error is a work result that keeps its own value.
    OK = Yes,
    Ok = Yes,
    Primary = Yes,
    One = Yes,
    First = Yes,
    Accepted = Yes,
    Confirmed = Yes,
    Submitted = Yes,
    Two = No,
    Alternative = No,
    Canceled = Cancel,
    Cancelled = Cancel,
    Closed = Cancel,
    Error = 4,
}
