/*
 * Lifecycle stages of a currency converter, ordered from Uninitialised through Disposed.
 */
namespace MITEVEX.Engine.Exchanges.CurrencyConverters;
public enum CurrencyConverterState
{
    Uninitialised,
    Initialising,
    Initialised,
    Disposing,
    Disposed
}
