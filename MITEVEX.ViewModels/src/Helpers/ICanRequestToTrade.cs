using System.Windows.Input;

namespace MITEVEX.ViewModels.Helpers;
/// <summary>
/// Allows any view model to embed the logic for requesting a new 'DMAInstrument' view model.
/// </summary>
public interface ICanRequestToTrade
{
    /// <summary>
    /// CanTradeDocumentViewModel assigns this command. When it is null, no default trade menu item
    /// is built.
    /// </summary>
    ICommand RequestInstrumentCommand { get; set; }
    string RequestInstrumentMenuHeader { get; set; }
}
