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
    Error,

    // Names other parts of the program give these values: the first (primary) button, the
    // second one, and a dialog dismissed without an answer.
    OK = Yes,
    Ok = Yes,
    yes = Yes,
    One = Yes,
    First = Yes,
    Primary = Yes,
    OK1 = Yes,
    Accepted = Yes,
    Confirmed = Yes,
    Submitted = Yes,
    CONTINUE = Yes,
    Two = No,
    Alternative = No,
    Canceled = Cancel,
    Cancelled = Cancel,
    Closed = Cancel,
}
