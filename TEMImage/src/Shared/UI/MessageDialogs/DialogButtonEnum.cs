namespace TEMImage.Shared.UI.MessageDialogs;

/// <summary>The buttons a message dialog can show and return.</summary>
public enum DialogButtonEnum
{
    Ok,
    Cancel,
    Yes,
    No,
    Close,
}
