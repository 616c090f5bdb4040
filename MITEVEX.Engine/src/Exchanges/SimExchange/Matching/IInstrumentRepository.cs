/*
 * Repository over Instrument records: list them, look one up by int symbol, insert, delete and
 * update, with a separate Save.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;
public interface IInstrumentRepository
{
    IEnumerable<Instrument> GetInstruments();
    Instrument GetInstrumentBySymbol(int symbol);
    void InsertInstrument(Instrument student);
    void DeleteInstrument(int studentID);
    void UpdateInstrument(Instrument student);
    void Save();
}
