/*
 * Read-only exchange, symbol and API key id for a DMA request.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models;

public interface IRequestDMAParameters
{
    ExchangeName Exchange { get; }

    string SymbolSW { get; }

    string ApiKeyUniqueId { get; }
}
