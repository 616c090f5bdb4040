namespace MITEVEX.Core.ViewModels.ViewModels;

/// <summary>
/// Describes an object that can raise property changed notification.
/// </summary>
internal interface IRaisePropertyChanged
{
    /// <summary>
    /// propertyName is the changed property as INotifyPropertyChanged reports it.
    /// </summary>
    void RaisePropertyChanged(string propertyName);
}
