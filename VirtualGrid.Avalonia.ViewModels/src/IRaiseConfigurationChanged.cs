namespace VirtualGrid.Avalonia.ViewModels
{
    /// <summary>
    /// this is really a private interface
    /// if you want to invoke this you must know what you are doing
    /// </summary>
    public interface IRaiseConfigurationChanged
    {
        /// <summary>
        /// Takes no arguments, so listeners are not told what changed.
        /// </summary>
        void RaiseConfigurationChanged();
    }
}
