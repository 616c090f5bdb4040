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
    Error
}
