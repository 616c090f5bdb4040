namespace TEMImage.Shared.ApplicationSettings.Settings
{
    using System.ComponentModel;

    public partial class Setting<T>
    {
        /// <summary>
        /// A sub-setting writes into the same JSON node as this one, so its change only has to
        /// reach this setting's listeners.
        /// </summary>
        public void OnChildChanged(object? sender, PropertyChangedEventArgs e)
        {
            ChildChanged?.Invoke(sender, e);
            OnPropertyChanged(nameof(Value));
        }
    }
}
