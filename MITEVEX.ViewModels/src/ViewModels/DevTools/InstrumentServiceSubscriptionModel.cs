/*
 * Holds one instrument-service subscription record: an id, a method name and declaring type, the
 * subscription type, exchange, both symbol forms, base currency display, expiry, and first and
 * last subscription times.
 */
using static MITEVEX.ViewModels.Services.InstrumentsService;
using MITEVEX.WebService.Models;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.DevTools;

/// <summary>
/// Plain settable data holder. The string and date members may stay null.
/// </summary>
public class InstrumentServiceSubscriptionModel
{
	public string? Id { get; set; }
	public string? MethodName { get; set; }
	public string? DeclaringType { get; set; }
	public InstrumentServiceSubcriptionType SubcriptionType { get; set; }
	public ExchangeName Exchange { get; set; }
	public string? SymbolExchange { get; set; }
	public string? SymbolSW { get; set; }
	public string? BaseCurrencyDisplay { get; set; }
	public DateTime? Expiry { get; set; }
	/// <summary>
	/// Nothing here keeps FirstSubscribed at or before LastSubscribed, and either can be set alone.
	/// </summary>
	public DateTime? FirstSubscribed { get; set; }
	public DateTime? LastSubscribed { get; set; }
}
