namespace VirtualGrid.Avalonia.ViewModels.Common
{
    /// <summary>
    /// Sets how IsChecked behaves on a menu item: not checkable, multi-select or single choice.
    /// </summary>
    public enum OptionType
    {
        None,
        Multiple,
        Single,

        // The name other parts of the program use for a single choice.
        RadioBox = Single,
    }
}
