/*
 * Reads and writes market data in a MySQL database: candles, best bid/offer rows, order book
 * snapshots, a derived premium series and instrument definitions. Each public method that reaches
 * the database opens its own MySqlConnection from the same connection string, runs one or more
 * parameterised commands, and disposes the connection before returning. No state is shared between
 * calls beyond the driver's connection pool. Bulk writes build one multi-row INSERT whose
 * placeholders carry a row-index suffix, then bind one parameter set per row in the same order,
 * while single-row upserts go through stored procedures. Reads copy each row into an object array
 * and convert each column by ordinal through ConversionHelper.ParseInto, so SELECT column order
 * and array indexes must stay aligned.
 */
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.DB
{
    /// <summary>
    /// Holds no per-instance data. Each call builds its own connection and commands, so separate
    /// calls never share ADO.NET objects.
    /// </summary>
    public class DAL_MarketData
    {
        /// <summary>
        /// Rebuilt on every access. The literal fixes the server, port, the marketdata schema and a
        /// pool ceiling of five connections. MySqlConnector pools by connection string, so every
        /// method here draws from that one pool, and an open beyond five simultaneous connections
        /// waits for one to be returned.
        /// </summary>
        private string _connectionString
        {
            get
            {
                return "server=127.0.0.1;port=3306;user=<db-user>;password=<db-password>;database=marketdata;max pool size = 5;";
            }
        }

        /// <summary>
        /// Number of rows per INSERT statement in UpsertInstruments. With 54 indexed parameters per
        /// row, a full batch binds 27,000 of them plus the two shared ones.
        /// </summary>
        private const int INSTRUMENT_UPSERT_BATCH_SIZE = 500;

        #region Candles

        /// <summary>
        /// Returns the latest StartDateTimeUTC stored for one exchange, symbol and interval, read
        /// as a single MAX aggregate. DateTime.MaxValue is returned only if the reader yields no
        /// row. An aggregate without GROUP BY returns one row even when no candle matches, and in
        /// that case its NULL is handed to ConversionHelper.ParseInto.
        /// </summary>
        public async Task<DateTime> GetLastCandle(ExchangeName exchangeName, string symbolSW, Interval interval)
        {
            DateTime lastCandleDateTime = DateTime.MaxValue;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                // Filters on the exchange's integer value, the symbol and the interval. The table
                // name is schema-qualified, so the query does not depend on the connection's
                // default database.
                string selectCandlesSql = @"SELECT 
                                            MAX(StartDateTimeUTC) 
                                        FROM 
                                            marketdata.marketcandles
                                        WHERE
                                            exchangename = @exchangeName 
                                            and symbol = @symbol
                                            and swinterval = @interval;";

                using (MySqlCommand command = new MySqlCommand(selectCandlesSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddWithValue("@exchangeName", (int)exchangeName);
                    command.Parameters.AddWithValue("@symbol", symbolSW);
                    command.Parameters.AddWithValue("@interval", interval);

                    // The connection is opened only after the command is fully built. Both are
                    // disposed by their using blocks, which returns the connection to the pool.
                    await connection.OpenAsync();
                    using var reader = await command.ExecuteReaderAsync();

                    // Read is called once because the aggregate query produces at most one row.
                    if (reader.Read())
                    {
                        object[] data = new object[1];
                        reader.GetValues(data);

                        // data[0] holds the MAX value; ConversionHelper turns whatever the driver
                        // returned into a DateTime.
                        lastCandleDateTime = ConversionHelper.ParseInto<DateTime>(data[0]);
                    }
                }
            }

            return lastCandleDateTime;
        }
        
        /// <summary>
        /// Writes one candle through the spUpsertCandle stored procedure; everything beyond binding
        /// the values is done by the procedure. Parameters are added with explicit MySqlDbType
        /// values so the driver sends the declared types, and their names must match the
        /// procedure's parameter names.
        /// </summary>
        public async Task UpsertCandle(MarketCandleDTO candle)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                // The command text is the bare procedure name because CommandType is
                // StoredProcedure.
                string sp = "spUpsertCandle";

                using (MySqlCommand command = new MySqlCommand(sp, connection))
                {
                    command.CommandTimeout = 10;
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.Add("@exchangeName", MySqlDbType.Int32).Value = (int)(candle.ExchangeName);
                    command.Parameters.Add("@symbol", MySqlDbType.VarChar).Value = candle.SymbolSW;
                    command.Parameters.Add("@swInterval", MySqlDbType.Int32).Value = candle.Interval;
                    command.Parameters.Add("@startDateTimeUTC", MySqlDbType.DateTime).Value = candle.StartDateTimeUTC;
                    command.Parameters.Add("@candleOpen", MySqlDbType.Decimal).Value = candle.Open;
                    command.Parameters.Add("@high", MySqlDbType.Decimal).Value = candle.High;
                    command.Parameters.Add("@low", MySqlDbType.Decimal).Value = candle.Low;
                    command.Parameters.Add("@candleClose", MySqlDbType.Decimal).Value = candle.Close;
                    command.Parameters.Add("@volume", MySqlDbType.Decimal).Value = candle.Volume;

                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Writes many candles in one round trip as a single multi-row INSERT. When a row collides
        /// with an existing primary or unique key, only its price and volume columns are
        /// overwritten, and ExchangeName, Symbol, SWInterval and StartDateTimeUTC stay as they are.
        /// The SQL loop and the parameter loop walk the list with the same index, so each tuple's
        /// placeholders bind to the candle at that position.
        /// </summary>
        public async Task UpsertMarketCandles(List<MarketCandleDTO> candles)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("INSERT INTO marketcandles (`ExchangeName`, `Symbol`, `SWInterval`, `StartDateTimeUTC`, `CandleOpen`, `High`, `Low`, `CandleClose`, `Volume`) VALUES ");

                // Placeholder names carry the row index, giving each row its own set. For two
                // candles the text becomes (@exchangeName0, ..., @volume0),(@exchangeName1, ...,
                // @volume1).
                for (int i = 0; i < candles.Count; i++)
                {
                    // The comma goes before every tuple except the first, so no trailing comma is
                    // left before the ON DUPLICATE KEY clause.
                    if (i > 0)
                        sb.Append(",");

                    sb.Append("(@exchangeName" + i + ", @symbol" + i + ", @swInterval" + i + ", @startDateTimeUTC" + i + ", @candleOpen" + i + ", @high" + i + ", @low" + i + ", @candleClose" + i + ", @volume" + i + ")");
                }

                //if candle already exists update candle
                sb.Append(" ON DUPLICATE KEY UPDATE `CandleOpen` = VALUES(`CandleOpen`), `High` =  VALUES(`High`), `Low` =  VALUES(`Low`), `CandleClose` =  VALUES(`CandleClose`), `Volume` =  VALUES(`Volume`)");
                

                sb.Append(";");

                string insertTradedCandlesSql = sb.ToString();

                using (MySqlCommand command = new MySqlCommand(insertTradedCandlesSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;

                    // Binds the nine values for each index. This loop must produce exactly the
                    // names built by the SQL loop above, or the command fails on an unbound
                    // placeholder.
                    for (int i = 0; i < candles.Count; i++)
                    {
                        command.Parameters.AddWithValue("@exchangeName" + i, (int)candles[i].ExchangeName);
                        command.Parameters.AddWithValue("@symbol" + i, candles[i].SymbolSW);
                        // Interval is cast to int here. GetMarketCandles casts the same stored
                        // SWInterval integer back to Interval.
                        command.Parameters.AddWithValue("@swInterval" + i, (int)candles[i].Interval);
                        command.Parameters.AddWithValue("@startDateTimeUTC" + i, candles[i].StartDateTimeUTC);
                        command.Parameters.AddWithValue("@candleOpen" + i, candles[i].Open);
                        command.Parameters.AddWithValue("@high" + i, candles[i].High);
                        command.Parameters.AddWithValue("@low" + i, candles[i].Low);
                        command.Parameters.AddWithValue("@candleClose" + i, candles[i].Close);
                        command.Parameters.AddWithValue("@volume" + i, candles[i].Volume);
                    }

                    // All tuples go to the server as one statement in one command.
                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        #endregion
        
        #region OrderBooks

        #region Save OrderBook
        
        /// <summary>
        /// Sends one best bid/offer row to the spUpsertBBO procedure. It uses SymbolExchange rather
        /// than the SymbolSW used by the candle methods, and ExchangeName and SizeCurrencyType are
        /// sent as their integer values.
        /// </summary>
        public async Task UpsertBBO(BBODTO bbo)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                string sp = "spUpsertBBO";

                using (MySqlCommand command = new MySqlCommand(sp, connection))
                {
                    command.CommandTimeout = 10;
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@exchangeName", (int)bbo.ExchangeName);
                    command.Parameters.AddWithValue("@symbol", bbo.SymbolExchange);
                    command.Parameters.AddWithValue("@dateTimeUTC", bbo.DateTimeUTC);
                    command.Parameters.AddWithValue("@sizeCurrencyType", (int)bbo.SizeCurrencyType);
                    command.Parameters.AddWithValue("@bid", bbo.Bid);
                    command.Parameters.AddWithValue("@bidSize", bbo.BidSize);
                    command.Parameters.AddWithValue("@offer", bbo.Offer);
                    command.Parameters.AddWithValue("@offerSize", bbo.OfferSize);

                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                }
            }
        }
        
        /// <summary>
        /// Bulk counterpart of UpsertBBO that writes straight to the BBOs table with a multi-row
        /// INSERT and no ON DUPLICATE KEY clause. A row that collides with a unique key therefore
        /// makes MySQL reject the statement instead of updating. Placeholders are suffixed with the
        /// row index, as in UpsertMarketCandles.
        /// </summary>
        public async Task InsertBBOs(List<BBODTO> bbos)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("INSERT INTO BBOs (`ExchangeName`, `Symbol`, `DateTimeUTC`, `SizeCurrencyType`, `Bid`, `BidSize`, `Offer`, `OfferSize`) VALUES ");

                for (int i = 0; i < bbos.Count; i++)
                {
                    if (i > 0)
                        sb.Append(",");

                    // Row 0 yields (@exchangeName0, @symbol0, @dateTimeUTC0, ...) and row 1 the
                    // same names ending in 1, matching the binding loop below.
                    sb.Append("(@exchangeName" + i + ", @symbol" + i + ", @dateTimeUTC" + i + ", @sizeCurrencyType" + i + ", @bid" + i + ", @bidSize" + i + ", @offer" + i + ", @offerSize" + i + ")");
                }

                sb.Append(";");

                string insertTradedCandlesSql = sb.ToString();

                using (MySqlCommand command = new MySqlCommand(insertTradedCandlesSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;

                    // Binds eight values per index. Their count and names must stay in step with
                    // the tuple text above.
                    for (int i = 0; i < bbos.Count; i++)
                    {
                        command.Parameters.AddWithValue("@exchangeName" + i, (int)bbos[i].ExchangeName);
                        command.Parameters.AddWithValue("@symbol" + i, bbos[i].SymbolExchange);
                        command.Parameters.AddWithValue("@dateTimeUTC" + i, bbos[i].DateTimeUTC);
                        command.Parameters.AddWithValue("@sizeCurrencyType" + i, (int)bbos[i].SizeCurrencyType);
                        command.Parameters.AddWithValue("@bid" + i, bbos[i].Bid);
                        command.Parameters.AddWithValue("@bidSize" + i, bbos[i].BidSize);
                        command.Parameters.AddWithValue("@offer" + i, bbos[i].Offer);
                        command.Parameters.AddWithValue("@offerSize" + i, bbos[i].OfferSize);
                    }

                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                }
            }
        }
        
        /// <summary>
        /// Stores a snapshot in two steps on one connection. It first inserts the OrderBookMaster
        /// header and reads back its Id, then writes every bid and offer as OrderBookEntry rows
        /// pointing at that Id. The Id comes from a SELECT in the same command that matches the
        /// just-inserted exchange, symbol, size and time and keeps the highest Id. Exceptions are
        /// thrown when no Id comes back and when OrderBookSize is above 100; both checks run after
        /// the header insert.
        /// </summary>
        public async Task InsertOrderbookSnapshot(OrderBookSnapshot orderBookSnapshot)
        {
            // -1 means no Id has been read yet and is checked after the first command. An Id of -1
            // coming from the database would be handled the same way.
            int orderBookMasterId = -1;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                //save OrderBookMaster and retrieve the last AUTO_INCREMENT value
                string insertOrderBookMasterSql = @"INSERT INTO OrderBookMaster
                                            (
                                                `ExchangeName`,
                                                `Symbol`,
                                                `OrderBookSize`,
                                                `CurrencyType`,
                                                `DateTimeUTC`
                                            )
                                            VALUES
                                            (
                                                @exchangeName,
                                                @symbol,
                                                @orderBookSize,
                                                @currencyType,
                                                @dateTimeUTC
                                            );

                                            SELECT
                                                obm.Id
                                            FROM
                                                OrderBookMaster obm
                                            WHERE
                                                obm.ExchangeName = @exchangeName and
                                                obm.Symbol = @symbol and 
                                                obm.OrderBookSize = @orderBookSize and
                                                obm.DateTimeUTC = @dateTimeUTC
                                            ORDER BY Id desc
                                            LIMIT 1; ";

                // The INSERT and the SELECT are sent as one multi-statement command text. The
                // INSERT produces no result set, so the reader's first result is the SELECT's row.
                using (MySqlCommand command = new MySqlCommand(insertOrderBookMasterSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;
                    // The SELECT filters on exchange, symbol, size and time but not on
                    // CurrencyType. Among matching headers, ORDER BY Id desc LIMIT 1 keeps the
                    // highest Id.
                    command.Parameters.AddWithValue("@exchangeName", (int)orderBookSnapshot.ExchangeName);
                    command.Parameters.AddWithValue("@symbol", orderBookSnapshot.SymbolExchange);
                    command.Parameters.AddWithValue("@orderBookSize", orderBookSnapshot.OrderBookSize);
                    command.Parameters.AddWithValue("@currencyType", (int)orderBookSnapshot.CurrencyType);
                    command.Parameters.AddWithValue("@dateTimeUTC", orderBookSnapshot.DateTimeUTC);

                    // Opened once here. The entry command below reuses this open connection
                    // without opening it again.
                    await connection.OpenAsync();
                    // This reader is declared inside the command's using block, so it is disposed
                    // when that block closes. That frees the connection for the second command,
                    // since MySQL allows only one open reader per connection.
                    using var reader = await command.ExecuteReaderAsync();

                    // No row means the SELECT found no header matching the values just inserted,
                    // which is reported as a failed save.
                    if (reader.Read())
                    {
                        object[] data = new object[1];
                        reader.GetValues(data);

                        orderBookMasterId = ConversionHelper.ParseInto<int>(data[0]);
                    }
                    else
                    {
                        throw new Exception("Problem saving OrderBookSnapshot to the Database.");
                    }
                }

                //if we didn't reference the newly created OrderBookMaster throw exception
                if (orderBookMasterId == -1)
                {
                    // Reached only if ParseInto returned -1, because the no-row case has already
                    // thrown above.
                    throw new Exception("Problem saving OrderBookSnapshot to the Database - orderBookMasterId did not return a valid Id.");
                }

                //something is wrong if orderbook is gigantic so throw an exception
                if (orderBookSnapshot.OrderBookSize > 100)
                {
                    // Rejects headers declaring more than 100 levels. The check reads
                    // OrderBookSize, not the lengths of Bids and Offers, and those lengths are
                    // what drive the entry count below.
                    throw new Exception("OrderBookSnaphot is quite large. Come test if saving this size works fine or consider saving a smaller orderbook.");
                }

                StringBuilder sb = new StringBuilder();

                //insert bids and asks
                sb.Append("INSERT INTO OrderBookEntry (`OrderBookMasterId`,`Bid`, `Price`, `Size`) VALUES ");

                // One tuple per level, bids first and then offers. With 2 bids and 3 offers, i
                // runs from 0 to 4 and five tuples are written.
                for (int i = 0; i < orderBookSnapshot.Bids.Count + orderBookSnapshot.Offers.Count; i++)
                {
                    if (i > 0)
                        sb.Append(",");

                    // @orderBookMasterId is a single shared parameter reused by every tuple, while
                    // @bid, @price and @size are indexed per row.
                    sb.Append("(@orderBookMasterId, @bid" + i + ", @price" + i + ", @size" + i + ")");
                }

                sb.Append(";");

                string insertOrderBookEntrySql = sb.ToString();

                // A second command on the same connection. It runs only after the header Id has
                // been read and checked.
                using (MySqlCommand command = new MySqlCommand(insertOrderBookEntrySql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;
                    // Bound once and referenced by every tuple.
                    command.Parameters.AddWithValue("@orderBookMasterId", orderBookMasterId);

                    // Bids take indexes 0 to Bids.Count - 1, each with the Bid flag set to true.
                    for (int i = 0; i < orderBookSnapshot.Bids.Count; i++)
                    {
                        command.Parameters.AddWithValue("@bid" + i, true);
                        command.Parameters.AddWithValue("@price" + i, orderBookSnapshot.Bids[i].Price);
                        command.Parameters.AddWithValue("@size" + i, orderBookSnapshot.Bids[i].Size);
                    }
                    // Offers continue the numbering after the bids, so the list index is i minus
                    // Bids.Count. With 2 bids, i = 2, 3, 4 reads Offers[0], Offers[1] and
                    // Offers[2], each with the Bid flag set to false.
                    for (int i = orderBookSnapshot.Bids.Count; i < orderBookSnapshot.Bids.Count + orderBookSnapshot.Offers.Count; i++)
                    {
                        command.Parameters.AddWithValue("@bid" + i, false);
                        command.Parameters.AddWithValue("@price" + i, orderBookSnapshot.Offers[i-orderBookSnapshot.Bids.Count].Price);
                        command.Parameters.AddWithValue("@size" + i, orderBookSnapshot.Offers[i - orderBookSnapshot.Bids.Count].Size);
                    }

                    // No OpenAsync is needed because the connection is still open from the header
                    // command. The header insert and this entry insert are separate statements
                    // with no transaction around them.
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        #endregion

        #region Get OrderBook

        /// <summary>
        /// Lists snapshot headers, narrowed by whichever filters are set: a specific exchange (not
        /// Aggregated or UNKNOWN), a non-empty symbol, and a time range when both ends are given.
        /// With no filters, every header row is returned. No ORDER BY is applied, so row order is
        /// whatever the server returns. The entries for a header are read separately by passing its
        /// Id to GetBidsAndOffers.
        /// </summary>
        public async Task<List<OrderBookMaster>> GetOrderBookMaster(ExchangeName exchangeName, string symbol, DateTime startDateTime, DateTime endDateTime)
        {
            List<OrderBookMaster> orderBookMasters = new List<OrderBookMaster>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                string getOrderBookMasterSql = @"SELECT
                                            `Id`,
                                            `ExchangeName`,
                                            `Symbol`,
                                            `OrderBookSize`,
                                            `CurrencyType`,
                                            `DateTimeUTC`
                                        FROM OrderBookMaster obm ";

                // Each condition added here has a matching parameter added under the identical
                // test below. Changing one test without the other leaves a placeholder unbound or
                // a parameter unused.
                var conditions = new List<string>();

                // Aggregated and UNKNOWN both leave the exchange unfiltered, so no exchange
                // condition is added for them.
                if (exchangeName != ExchangeName.Aggregated && exchangeName != ExchangeName.UNKNOWN)
                    conditions.Add("obm.ExchangeName = @exchangeName ");

                if (!String.IsNullOrEmpty(symbol))
                    conditions.Add("obm.Symbol = @symbol ");

                // The range is applied only when both ends differ from default(DateTime); a single
                // end on its own is ignored. BETWEEN includes both ends, so a header stamped
                // exactly at endDateTime is returned.
                if (startDateTime != default(DateTime) && endDateTime != default(DateTime))
                    conditions.Add("obm.DateTimeUTC between @startDateTime and @endDateTime ");

                // Conditions are joined with "and". The trailing space inside each condition keeps
                // the joined text separated, e.g. "WHERE obm.Symbol = @symbol ".
                if (conditions.Count > 0)
                {
                    getOrderBookMasterSql += " WHERE ";
                    getOrderBookMasterSql += String.Join(" and ", conditions);
                }

                using (MySqlCommand command = new MySqlCommand(getOrderBookMasterSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;

                    if (exchangeName != ExchangeName.Aggregated && exchangeName != ExchangeName.UNKNOWN)
                        command.Parameters.AddWithValue("@exchangeName", (int)exchangeName);

                    if (!String.IsNullOrEmpty(symbol))
                        command.Parameters.AddWithValue("@symbol", symbol);

                    if (startDateTime != default(DateTime) && endDateTime != default(DateTime))
                    {
                        command.Parameters.AddWithValue("@startDateTime", startDateTime);
                        command.Parameters.AddWithValue("@endDateTime", endDateTime);
                    }

                    await connection.OpenAsync();
                    using var reader = await command.ExecuteReaderAsync();

                    // Each row is copied into six slots in SELECT order: Id, ExchangeName, Symbol,
                    // OrderBookSize, CurrencyType and DateTimeUTC.
                    while (reader.Read())
                    {
                        object[] data = new object[6];
                        reader.GetValues(data);

                        OrderBookMaster obm = new OrderBookMaster();
                        obm.Id = ConversionHelper.ParseInto<int>(data[0]);
                        // Enum columns are stored as integers and cast back. The cast does not
                        // check that the number is a defined member.
                        obm.ExchangeName = (ExchangeName)ConversionHelper.ParseInto<int>(data[1]);
                        obm.Symbol = ConversionHelper.ParseInto<string>(data[2]);
                        obm.OrderBookSize = ConversionHelper.ParseInto<int>(data[3]);
                        obm.CurrencyType = (CurrencyType)ConversionHelper.ParseInto<int>(data[4]);
                        obm.DateTimeUTC = ConversionHelper.ParseInto<DateTime>(data[5]);

                        orderBookMasters.Add(obm);
                    }
                }
            }

            return orderBookMasters;
        }

        /// <summary>
        /// Returns every OrderBookEntry row for one header Id, bids and offers together. Callers
        /// tell the sides apart by the Bid flag, which InsertOrderbookSnapshot writes as true for
        /// bids and false for offers. No ORDER BY is applied, and an Id with no entries yields an
        /// empty list.
        /// </summary>
        public async Task<List<DBOrderBookEntry>> GetBidsAndOffers(int orderBookMasterId)
        {
            List<DBOrderBookEntry> orderBookEntries = new List<DBOrderBookEntry>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                string getOrderBooksSql = @"SELECT
                                            `Id`,
                                            `OrderBookMasterId`,
                                            `Bid`,
                                            `Price`,
                                            `Size`
                                        FROM OrderBookEntry obe
                                        WHERE
                                            obe.OrderBookMasterId = @orderBookMasterId;";

                using (MySqlCommand command = new MySqlCommand(getOrderBooksSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddWithValue("@orderBookMasterId", orderBookMasterId);

                    await connection.OpenAsync();
                    using var reader = await command.ExecuteReaderAsync();

                    while (reader.Read())
                    {
                        // Five slots in SELECT order: Id, OrderBookMasterId, Bid, Price and Size.
                        object[] data = new object[5];
                        reader.GetValues(data);

                        DBOrderBookEntry obe = new DBOrderBookEntry();
                        obe.Id = ConversionHelper.ParseInto<int>(data[0]);
                        obe.OrderBookMasterId = ConversionHelper.ParseInto<int>(data[1]);
                        obe.Bid = ConversionHelper.ParseInto<bool>(data[2]);
                        obe.Price = ConversionHelper.ParseInto<decimal>(data[3]);
                        obe.Size = ConversionHelper.ParseInto<decimal>(data[4]);

                        orderBookEntries.Add(obe);
                    }
                }
            }

            return orderBookEntries;
        }

        /// <summary>
        /// Reads candles for one interval, with optional exchange, symbol and time filters built as
        /// in GetOrderBookMaster. Here the interval condition is always present, so a WHERE clause
        /// always exists. Each time bound also works on its own: startDateTime is inclusive and
        /// endDateTime exclusive. With a start of 10:00 and an end of 11:00, a candle starting at
        /// 10:00 is returned and one starting at 11:00 is not. Results are not ordered.
        /// </summary>
        public async Task<List<MarketCandleDTO>> GetMarketCandles(ExchangeName exchangeName, string symbolSW, Interval interval, DateTime startDateTime, DateTime endDateTime)
        {
            List<MarketCandleDTO> marketCandles = new List<MarketCandleDTO>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                string getOrderBookMasterSql = @"SELECT
                                            `ExchangeName`,
                                            `Symbol`,
                                            `SWInterval`,
                                            `StartDateTimeUTC`,
                                            `CandleOpen`,
                                            `High`,
                                            `Low`,
                                            `CandleClose`,
                                            `Volume`
                                        FROM MarketCandles mc ";

                // Each condition's test is repeated when binding parameters below, and the two
                // must stay identical.
                var conditions = new List<string>();

                if (exchangeName != ExchangeName.Aggregated && exchangeName != ExchangeName.UNKNOWN)
                    conditions.Add("mc.ExchangeName = @exchangeName ");

                if (!String.IsNullOrEmpty(symbolSW))
                    conditions.Add("mc.Symbol = @symbol ");

                // Always added, so the interval is the one filter a caller cannot switch off.
                conditions.Add("mc.SWInterval = @interval ");

                // A default(DateTime) bound leaves that side of the range open.
                if (startDateTime != default(DateTime))
                    conditions.Add("mc.StartDateTimeUTC >= @startDateTime  ");

                if (endDateTime != default(DateTime))
                    conditions.Add("mc.StartDateTimeUTC < @endDateTime ");

                if (conditions.Count > 0)
                {
                    getOrderBookMasterSql += " WHERE ";
                    getOrderBookMasterSql += String.Join(" and ", conditions);
                }

                using (MySqlCommand command = new MySqlCommand(getOrderBookMasterSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;

                    if (exchangeName != ExchangeName.Aggregated && exchangeName != ExchangeName.UNKNOWN)
                        command.Parameters.AddWithValue("@exchangeName", (int)exchangeName);

                    if (!String.IsNullOrEmpty(symbolSW))
                        command.Parameters.AddWithValue("@symbol", symbolSW);

                    // Bound unconditionally to match the unconditional interval condition.
                    command.Parameters.AddWithValue("@interval", interval);

                    if (startDateTime != default(DateTime))
                        command.Parameters.AddWithValue("@startDateTime", startDateTime);

                    if (endDateTime != default(DateTime))
                        command.Parameters.AddWithValue("@endDateTime", endDateTime);

                    await connection.OpenAsync();
                    using var reader = await command.ExecuteReaderAsync();

                    while (reader.Read())
                    {
                        // Nine slots in SELECT order. The Symbol column fills SymbolSW, the same
                        // property UpsertMarketCandles writes from.
                        object[] data = new object[9];
                        reader.GetValues(data);

                        MarketCandleDTO mc = new MarketCandleDTO();
                        mc.ExchangeName = (ExchangeName)ConversionHelper.ParseInto<int>(data[0]);
                        mc.SymbolSW = ConversionHelper.ParseInto<string>(data[1]);
                        mc.Interval = (Interval)ConversionHelper.ParseInto<int>(data[2]);
                        mc.StartDateTimeUTC = ConversionHelper.ParseInto<DateTime>(data[3]);
                        mc.Open = ConversionHelper.ParseInto<decimal>(data[4]);
                        mc.High = ConversionHelper.ParseInto<decimal>(data[5]);
                        mc.Low = ConversionHelper.ParseInto<decimal>(data[6]);
                        mc.Close = ConversionHelper.ParseInto<decimal>(data[7]);
                        mc.Volume = ConversionHelper.ParseInto<decimal>(data[8]);

                        marketCandles.Add(mc);
                    }
                }
            }

            return marketCandles;
        }

        #endregion
        
        #endregion

        #region Premia

        /// <summary>
        /// Averages a per-minute premium over the recent past and returns null when too few minutes
        /// have data. The query joins three one-minute candle series on StartDateTimeUTC:
        /// BTC-PERPETUAL on exchange 2 as a, BTCZAR on exchange 5 as b, and USD/ZAR on exchange 14
        /// as c. For each shared minute it computes b.Close / (a.Close * c.Close) - 1. For a =
        /// 50000, c = 18 and b = 918000, the product is 900000 and the premium is 918000 / 900000 -
        /// 1 = 0.02.
        /// </summary>
        public async Task<decimal?> GetAverageSpread(int lookbackMinutes)
        {
            // Worked values: 60 minutes becomes Math.Round(72.0) = 72, and 7 becomes
            // Math.Round(8.4) = 8.
            int lookback = (int)Math.Round(lookbackMinutes * 1.2, 0);//get more candles than we are reference in case some are missing
            List<ZAPremium> premia = new List<ZAPremium>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                // The joins are written as LEFT JOINs, but the WHERE clause requires b and c
                // columns to equal specific values, and a NULL from a missing match never does. So
                // only minutes present in all three series produce a row. Each series is also
                // limited to StartDateTimeUTC strictly after @startDate.
                string getSpotsSql = $@"SELECT
                                            a.StartDateTimeUTC,
	                                        b.CandleClose / (a.CandleClose * c.CandleClose) - 1 as 'Premium'
                                        FROM
	                                        marketdata.marketcandles a
		                                        LEFT JOIN 
			                                        marketdata.marketcandles b
                                                        on a.StartDateTimeUTC = b.StartDateTimeUTC
		                                        LEFT JOIN 
			                                        marketdata.marketcandles c
                                                        on a.StartDateTimeUTC = c.StartDateTimeUTC 
                                        WHERE
	                                        a.ExchangeName = '2'
                                            and a.Symbol = 'BTC-PERPETUAL'
                                            and a.SWInterval = 1
                                            and a.StartDateTimeUTC > @startDate 
                                            and b.ExchangeName = '5'
                                            and b.Symbol = 'BTCZAR'
                                            and b.SWInterval = 1
                                            and b.StartDateTimeUTC > @startDate 
                                            and c.ExchangeName = '14'
                                            and c.Symbol = 'USD/ZAR'
                                            and c.SWInterval = 1
                                            and c.StartDateTimeUTC > @startDate
                                        ORDER BY
	                                        a.StartDateTimeUTC;";

                using (MySqlCommand command = new MySqlCommand(getSpotsSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;

                    // The window starts lookback minutes before SWDateTime.UTCNow. For
                    // lookbackMinutes of 60 that is 72 minutes back, with a strict comparison.
                    command.Parameters.AddWithValue("@startDate", SWDateTime.UTCNow.AddMinutes(-1 * lookback));

                    await connection.OpenAsync();
                    using var reader = await command.ExecuteReaderAsync();

                    while (reader.Read())
                    {
                        object[] data = new object[2];
                        // Each row has two values: the shared minute and the premium computed by
                        // the server, parsed as decimal.
                        reader.GetValues(data);

                        ZAPremium zaPremium = new ZAPremium();
                        zaPremium.StartDateTimeUTC = ConversionHelper.ParseInto<DateTime>(data[0]);
                        zaPremium.Premium = ConversionHelper.ParseInto<decimal>(data[1]);

                        premia.Add(zaPremium);
                    }
                }
            }

            // At least lookbackMinutes matched minutes are required. For 60 requested minutes and
            // a 72-minute window, 60 or more rows give an average over all of them, and 59 give
            // null. The average spans every returned row, not only the newest lookbackMinutes.
            // With lookbackMinutes of 0 or less the count test always passes, so an empty list
            // reaches Average, which throws InvalidOperationException.
            if (premia.Count >= lookbackMinutes)
                return premia.OrderByDescending(p => p.StartDateTimeUTC).Average(p => p.Premium);

            return null;
        }

        /// <summary>
        /// Returns the raw per-minute premium series, using the same three-way join and formula as
        /// GetAverageSpread. The window is exactly lookbackMinutes with no widening, and there is
        /// no minimum row count. Rows come back oldest first because the query orders by
        /// a.StartDateTimeUTC. An empty list means no minute in the window had all three candles.
        /// </summary>
        public async Task<List<ZAPremium>> GetZASpread(int lookbackMinutes)
        {
            List<ZAPremium> premia = new List<ZAPremium>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                string getSpotsSql = $@"SELECT
                                            a.StartDateTimeUTC,
	                                        b.CandleClose / (a.CandleClose * c.CandleClose) - 1 as 'Premium'
                                        FROM
	                                        marketdata.marketcandles a
		                                        LEFT JOIN 
			                                        marketdata.marketcandles b
                                                        on a.StartDateTimeUTC = b.StartDateTimeUTC
		                                        LEFT JOIN 
			                                        marketdata.marketcandles c
                                                        on a.StartDateTimeUTC = c.StartDateTimeUTC 
                                        WHERE
	                                        a.ExchangeName = '2'
                                            and a.Symbol = 'BTC-PERPETUAL'
                                            and a.SWInterval = 1
                                            and a.StartDateTimeUTC > @startDate 
                                            and b.ExchangeName = '5'
                                            and b.Symbol = 'BTCZAR'
                                            and b.SWInterval = 1
                                            and b.StartDateTimeUTC > @startDate 
                                            and c.ExchangeName = '14'
                                            and c.Symbol = 'USD/ZAR'
                                            and c.SWInterval = 1
                                            and c.StartDateTimeUTC > @startDate
                                        ORDER BY
	                                        a.StartDateTimeUTC;";

                using (MySqlCommand command = new MySqlCommand(getSpotsSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;

                    // Unlike GetAverageSpread, the window is not scaled by 1.2. A request for 60
                    // minutes starts 60 minutes before now, exclusive.
                    command.Parameters.AddWithValue("@startDate", SWDateTime.UTCNow.AddMinutes(-1 * lookbackMinutes));

                    await connection.OpenAsync();
                    using var reader = await command.ExecuteReaderAsync();

                    while (reader.Read())
                    {
                        object[] data = new object[2];
                        // Two slots per row: the minute from series a and the computed premium.
                        reader.GetValues(data);

                        ZAPremium zaPremium = new ZAPremium();
                        zaPremium.StartDateTimeUTC = ConversionHelper.ParseInto<DateTime>(data[0]);
                        zaPremium.Premium = ConversionHelper.ParseInto<decimal>(data[1]);

                        premia.Add(zaPremium);
                    }
                }
            }

            return premia;
        }

        #endregion

        #region Instruments

        /// <summary>
        /// Writes the instrument list for one snapshot date in batches of
        /// INSTRUMENT_UPSERT_BATCH_SIZE. Each batch is one multi-row INSERT ... ON DUPLICATE KEY
        /// UPDATE, and all batches share a single connection opened once. Every row in the call
        /// gets the same SnapshotDate, the date part of snapshotDate, while UpdatedDateTimeUTC is
        /// read from SWDateTime.UTCNow separately for each batch. No transaction wraps the batches,
        /// so if one fails, the batches before it remain written.
        /// </summary>
        public async Task UpsertInstruments(List<ISWInstrument> instruments, DateTime snapshotDate)
        {
            // Returns before opening a connection, which also means an INSERT with an empty VALUES
            // list is never built.
            if (instruments == null || instruments.Count == 0)
                return;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                // Opened before the loop and reused by every batch command.
                await connection.OpenAsync();

                int batchStart = 0;
                // For 1234 instruments, batchStart takes 0, 500 and 1000, and batchSize is 500,
                // 500 and 234. batchStart then becomes 1500 and the loop ends.
                while (batchStart < instruments.Count)
                {
                    // Math.Min trims the last batch to the instruments that remain.
                    int batchSize = Math.Min(INSTRUMENT_UPSERT_BATCH_SIZE, instruments.Count - batchStart);

                    // A fresh builder and command are used per batch, so placeholder indexes
                    // restart at 0 in each batch and never exceed 499.
                    StringBuilder sb = new StringBuilder();
                    sb.Append("INSERT INTO Instruments (`SnapshotDate`, `HashCode`, `BobId`, `ExchangeName`, `ExchangeSite`, `SymbolExchange`, `SymbolSW`, `ExchangeTradingView`, `SymbolTradingView`, `ExchangeInstrumentKind`, `InstrumentKind`, `BaseCurrency`, `QuoteCurrency`, `SettlementCurrency`, `SWInstrumentTradeable`, `DerivativeUnderlyingForCurrencyConversion`, `FuturePeriodicity`, `ExpiryDateTime`, `Multiplier`, `MultiplierCurrencyType`, `FundingIntervalInMinutes`, `OptionKind`, `StrikePrice`, `ExposureCurrencyType`, `DefaultQuantityCurrencyType`, `MinQuantity`, `MaxQuantityLimit`, `MaxQuantityMarket`, `MaxValueLimit`, `MaxValueMarket`, `MaxValueCurrency`, `MinValue`, `MinValueCurrency`, `QuantityStepSize`, `ValueStepSize`, `MarginAdjustmentIncrementSize`, `PriceStepSize`, `BidPriceLimitMultiplierUp`, `BidPriceLimitMultiplierDown`, `AskPriceLimitMultiplierUp`, `AskPriceLimitMultiplierDown`, `SupportedTimeInForce`, `ReduceOnlyTIFSupported`, `PostOnlySupported`, `MarketOrdersSupported`, `CanDoNativeAmendOrder`, `CanCancelAdvancedOrder`, `MarginModeRequired`, `NotifyBBOFromOrderBook`, `ExecutedQuantityMayDifferFromSubmittedQuantityBuy`, `ExecutedQuantityMayDifferFromSubmittedQuantitySell`, `ReduceOnlyMarketSupported`, `SWDisplayBaseCurrency`, `SWDisplayQuoteCurrency`, `SWDisplayMultiplier`, `UpdatedDateTimeUTC`) VALUES ");

                    for (int i = 0; i < batchSize; i++)
                    {
                        if (i > 0)
                            sb.Append(",");

                        // @snapshotDate and @updatedDateTimeUTC carry no index. Each is one
                        // parameter shared by every tuple in the batch, while the other 54
                        // placeholders end in the row index.
                        sb.Append("(@snapshotDate, @hashCode" + i + ", @bobId" + i + ", @exchangeName" + i + ", @exchangeSite" + i + ", @symbolExchange" + i + ", @symbolSW" + i + ", @exchangeTradingView" + i + ", @symbolTradingView" + i + ", @exchangeInstrumentKind" + i + ", @instrumentKind" + i + ", @baseCurrency" + i +
                            ", @quoteCurrency" + i + ", @settlementCurrency" + i + ", @swInstrumentTradeable" + i + ", @derivativeUnderlyingForCurrencyConversion" + i + ", @futurePeriodicity" + i + ", @expiryDateTime" + i + ", @multiplier" + i + ", @multiplierCurrencyType" + i + ", @fundingIntervalInMinutes" + i + ", @optionKind" + i + ", @strikePrice" + i +
                            ", @exposureCurrencyType" + i + ", @defaultQuantityCurrencyType" + i + ", @minQuantity" + i + ", @maxQuantityLimit" + i + ", @maxQuantityMarket" + i + ", @maxValueLimit" + i + ", @maxValueMarket" + i + ", @maxValueCurrency" + i + ", @minValue" + i + ", @minValueCurrency" + i +
                            ", @quantityStepSize" + i + ", @valueStepSize" + i + ", @marginAdjustmentIncrementSize" + i + ", @priceStepSize" + i + ", @bidPriceLimitMultiplierUp" + i + ", @bidPriceLimitMultiplierDown" + i + ", @askPriceLimitMultiplierUp" + i + ", @askPriceLimitMultiplierDown" + i +
                            ", @supportedTimeInForce" + i + ", @reduceOnlyTIFSupported" + i + ", @postOnlySupported" + i + ", @marketOrdersSupported" + i + ", @canDoNativeAmendOrder" + i + ", @canCancelAdvancedOrder" + i + ", @marginModeRequired" + i + ", @notifyBBOFromOrderBook" + i +
                            ", @executedQuantityMayDifferFromSubmittedQuantityBuy" + i + ", @executedQuantityMayDifferFromSubmittedQuantitySell" + i + ", @reduceOnlyMarketSupported" + i + ", @swDisplayBaseCurrency" + i + ", @swDisplayQuoteCurrency" + i + ", @swDisplayMultiplier" + i + ", @updatedDateTimeUTC)");
                    }

                    // On a key collision, every column is overwritten with the incoming value
                    // except SnapshotDate and HashCode, which are left out of the update list.
                    sb.Append(" ON DUPLICATE KEY UPDATE `BobId` = VALUES(`BobId`), `ExchangeName` = VALUES(`ExchangeName`), `ExchangeSite` = VALUES(`ExchangeSite`), `SymbolExchange` = VALUES(`SymbolExchange`), `SymbolSW` = VALUES(`SymbolSW`), `ExchangeTradingView` = VALUES(`ExchangeTradingView`), `SymbolTradingView` = VALUES(`SymbolTradingView`), `ExchangeInstrumentKind` = VALUES(`ExchangeInstrumentKind`), `InstrumentKind` = VALUES(`InstrumentKind`), `BaseCurrency` = VALUES(`BaseCurrency`), `QuoteCurrency` = VALUES(`QuoteCurrency`), `SettlementCurrency` = VALUES(`SettlementCurrency`), `SWInstrumentTradeable` = VALUES(`SWInstrumentTradeable`), `DerivativeUnderlyingForCurrencyConversion` = VALUES(`DerivativeUnderlyingForCurrencyConversion`), `FuturePeriodicity` = VALUES(`FuturePeriodicity`), `ExpiryDateTime` = VALUES(`ExpiryDateTime`), `Multiplier` = VALUES(`Multiplier`), `MultiplierCurrencyType` = VALUES(`MultiplierCurrencyType`), `FundingIntervalInMinutes` = VALUES(`FundingIntervalInMinutes`), `OptionKind` = VALUES(`OptionKind`), `StrikePrice` = VALUES(`StrikePrice`), `ExposureCurrencyType` = VALUES(`ExposureCurrencyType`), `DefaultQuantityCurrencyType` = VALUES(`DefaultQuantityCurrencyType`), `MinQuantity` = VALUES(`MinQuantity`), `MaxQuantityLimit` = VALUES(`MaxQuantityLimit`), `MaxQuantityMarket` = VALUES(`MaxQuantityMarket`), `MaxValueLimit` = VALUES(`MaxValueLimit`), `MaxValueMarket` = VALUES(`MaxValueMarket`), `MaxValueCurrency` = VALUES(`MaxValueCurrency`), `MinValue` = VALUES(`MinValue`), `MinValueCurrency` = VALUES(`MinValueCurrency`), `QuantityStepSize` = VALUES(`QuantityStepSize`), `ValueStepSize` = VALUES(`ValueStepSize`), `MarginAdjustmentIncrementSize` = VALUES(`MarginAdjustmentIncrementSize`), `PriceStepSize` = VALUES(`PriceStepSize`), `BidPriceLimitMultiplierUp` = VALUES(`BidPriceLimitMultiplierUp`), `BidPriceLimitMultiplierDown` = VALUES(`BidPriceLimitMultiplierDown`), `AskPriceLimitMultiplierUp` = VALUES(`AskPriceLimitMultiplierUp`), `AskPriceLimitMultiplierDown` = VALUES(`AskPriceLimitMultiplierDown`), `SupportedTimeInForce` = VALUES(`SupportedTimeInForce`), `ReduceOnlyTIFSupported` = VALUES(`ReduceOnlyTIFSupported`), `PostOnlySupported` = VALUES(`PostOnlySupported`), `MarketOrdersSupported` = VALUES(`MarketOrdersSupported`), `CanDoNativeAmendOrder` = VALUES(`CanDoNativeAmendOrder`), `CanCancelAdvancedOrder` = VALUES(`CanCancelAdvancedOrder`), `MarginModeRequired` = VALUES(`MarginModeRequired`), `NotifyBBOFromOrderBook` = VALUES(`NotifyBBOFromOrderBook`), `ExecutedQuantityMayDifferFromSubmittedQuantityBuy` = VALUES(`ExecutedQuantityMayDifferFromSubmittedQuantityBuy`), `ExecutedQuantityMayDifferFromSubmittedQuantitySell` = VALUES(`ExecutedQuantityMayDifferFromSubmittedQuantitySell`), `ReduceOnlyMarketSupported` = VALUES(`ReduceOnlyMarketSupported`), `SWDisplayBaseCurrency` = VALUES(`SWDisplayBaseCurrency`), `SWDisplayQuoteCurrency` = VALUES(`SWDisplayQuoteCurrency`), `SWDisplayMultiplier` = VALUES(`SWDisplayMultiplier`), `UpdatedDateTimeUTC` = VALUES(`UpdatedDateTimeUTC`)");

                    sb.Append(";");

                    string sql = sb.ToString();

                    // Each batch's command is disposed before the next batch builds its own.
                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        command.CommandTimeout = 30;
                        command.CommandType = CommandType.Text;

                        // Date strips the time, so any time of day on the same date writes the
                        // same SnapshotDate. GetInstruments applies the same reduction when
                        // querying.
                        command.Parameters.AddWithValue("@snapshotDate", snapshotDate.Date);
                        // Read once per batch, so every row in a batch shares this timestamp.
                        command.Parameters.AddWithValue("@updatedDateTimeUTC", SWDateTime.UTCNow);

                        // Binds the 54 indexed values per row in the same order as the
                        // placeholders; 500 rows give 27,000 indexed parameters.
                        for (int i = 0; i < batchSize; i++)
                        {
                            // Maps the batch-local index i to list position batchStart + i. In the
                            // second batch, i = 0 is instruments[500].
                            var instrument = instruments[batchStart + i];

                            command.Parameters.AddWithValue("@hashCode" + i, instrument.HashCode);
                            command.Parameters.AddWithValue("@bobId" + i, instrument.BobId);
                            command.Parameters.AddWithValue("@exchangeName" + i, (int)instrument.ExchangeName);
                            command.Parameters.AddWithValue("@exchangeSite" + i, (int)instrument.ExchangeSite);
                            command.Parameters.AddWithValue("@symbolExchange" + i, instrument.SymbolExchange);
                            command.Parameters.AddWithValue("@symbolSW" + i, instrument.SymbolSW);
                            command.Parameters.AddWithValue("@exchangeTradingView" + i, instrument.ExchangeTradingView);
                            command.Parameters.AddWithValue("@symbolTradingView" + i, instrument.SymbolTradingView);
                            command.Parameters.AddWithValue("@exchangeInstrumentKind" + i, (int)instrument.ExchangeInstrumentKind);
                            command.Parameters.AddWithValue("@instrumentKind" + i, (int)instrument.InstrumentKind);
                            command.Parameters.AddWithValue("@baseCurrency" + i, instrument.BaseCurrency);
                            command.Parameters.AddWithValue("@quoteCurrency" + i, instrument.QuoteCurrency);
                            command.Parameters.AddWithValue("@settlementCurrency" + i, instrument.SettlementCurrency);
                            command.Parameters.AddWithValue("@swInstrumentTradeable" + i, instrument.SWInstrumentTradeable);
                            command.Parameters.AddWithValue("@derivativeUnderlyingForCurrencyConversion" + i, instrument.DerivativeUnderlyingForCurrencyConversion);
                            command.Parameters.AddWithValue("@futurePeriodicity" + i, (int)instrument.FuturePeriodicity);
                            command.Parameters.AddWithValue("@expiryDateTime" + i, instrument.ExpiryDateTime);
                            command.Parameters.AddWithValue("@multiplier" + i, instrument.Multiplier);
                            command.Parameters.AddWithValue("@multiplierCurrencyType" + i, (int)instrument.MultiplierCurrencyType);
                            command.Parameters.AddWithValue("@fundingIntervalInMinutes" + i, instrument.FundingIntervalInMinutes);
                            command.Parameters.AddWithValue("@optionKind" + i, (int)instrument.OptionKind);
                            command.Parameters.AddWithValue("@strikePrice" + i, instrument.StrikePrice);
                            command.Parameters.AddWithValue("@exposureCurrencyType" + i, (int)instrument.ExposureCurrencyType);
                            command.Parameters.AddWithValue("@defaultQuantityCurrencyType" + i, (int)instrument.DefaultQuantityCurrencyType);
                            command.Parameters.AddWithValue("@minQuantity" + i, instrument.MinQuantity);
                            command.Parameters.AddWithValue("@maxQuantityLimit" + i, instrument.MaxQuantityLimit);
                            command.Parameters.AddWithValue("@maxQuantityMarket" + i, instrument.MaxQuantityMarket);
                            command.Parameters.AddWithValue("@maxValueLimit" + i, instrument.MaxValueLimit);
                            command.Parameters.AddWithValue("@maxValueMarket" + i, instrument.MaxValueMarket);
                            command.Parameters.AddWithValue("@maxValueCurrency" + i, instrument.MaxValueCurrency);
                            command.Parameters.AddWithValue("@minValue" + i, instrument.MinValue);
                            command.Parameters.AddWithValue("@minValueCurrency" + i, instrument.MinValueCurrency);
                            command.Parameters.AddWithValue("@quantityStepSize" + i, instrument.QuantityStepSize);
                            command.Parameters.AddWithValue("@valueStepSize" + i, instrument.ValueStepSize);
                            command.Parameters.AddWithValue("@marginAdjustmentIncrementSize" + i, instrument.MarginAdjustmentIncrementSize);
                            command.Parameters.AddWithValue("@priceStepSize" + i, instrument.PriceStepSize);
                            command.Parameters.AddWithValue("@bidPriceLimitMultiplierUp" + i, instrument.BidPriceLimitMultiplierUp);
                            command.Parameters.AddWithValue("@bidPriceLimitMultiplierDown" + i, instrument.BidPriceLimitMultiplierDown);
                            command.Parameters.AddWithValue("@askPriceLimitMultiplierUp" + i, instrument.AskPriceLimitMultiplierUp);
                            command.Parameters.AddWithValue("@askPriceLimitMultiplierDown" + i, instrument.AskPriceLimitMultiplierDown);
                            // Time-in-force lists are stored as comma-separated integers through
                            // TimeInForceListToCSV. GetInstruments parses them back with
                            // CSVToTimeInForceList.
                            command.Parameters.AddWithValue("@supportedTimeInForce" + i, TimeInForceListToCSV(instrument.SupportedTimeInForce));
                            command.Parameters.AddWithValue("@reduceOnlyTIFSupported" + i, TimeInForceListToCSV(instrument.ReduceOnlyTIFSupported));
                            command.Parameters.AddWithValue("@postOnlySupported" + i, instrument.PostOnlySupported);
                            command.Parameters.AddWithValue("@marketOrdersSupported" + i, instrument.MarketOrdersSupported);
                            command.Parameters.AddWithValue("@canDoNativeAmendOrder" + i, instrument.CanDoNativeAmendOrder);
                            command.Parameters.AddWithValue("@canCancelAdvancedOrder" + i, instrument.CanCancelAdvancedOrder);
                            command.Parameters.AddWithValue("@marginModeRequired" + i, instrument.MarginModeRequired);
                            command.Parameters.AddWithValue("@notifyBBOFromOrderBook" + i, instrument.NotifyBBOFromOrderBook);
                            command.Parameters.AddWithValue("@executedQuantityMayDifferFromSubmittedQuantityBuy" + i, instrument.ExecutedQuantityMayDifferFromSubmittedQuantityBuy);
                            command.Parameters.AddWithValue("@executedQuantityMayDifferFromSubmittedQuantitySell" + i, instrument.ExecutedQuantityMayDifferFromSubmittedQuantitySell);
                            command.Parameters.AddWithValue("@reduceOnlyMarketSupported" + i, instrument.ReduceOnlyMarketSupported);
                            command.Parameters.AddWithValue("@swDisplayBaseCurrency" + i, instrument.SWDisplayBaseCurrency);
                            command.Parameters.AddWithValue("@swDisplayQuoteCurrency" + i, instrument.SWDisplayQuoteCurrency);
                            command.Parameters.AddWithValue("@swDisplayMultiplier" + i, instrument.SWDisplayMultiplier);
                        }

                        await command.ExecuteNonQueryAsync();
                    }

                    // Advances by the full batch size. After the shorter last batch this passes
                    // Count and ends the loop.
                    batchStart += INSTRUMENT_UPSERT_BATCH_SIZE;
                }
            }
        }

        /// <summary>
        /// Reads the instrument rows saved for one calendar date, either for all exchanges or for
        /// one exchange and site, ordered by SymbolSW. It is the read side of UpsertInstruments.
        /// Its 54 selected columns are the inserted ones minus SnapshotDate and UpdatedDateTimeUTC,
        /// in the same order, and each is converted by ordinal into an SWInstrumentDTO. A date with
        /// no saved rows yields an empty list.
        /// </summary>
        public async Task<List<SWInstrumentDTO>> GetInstruments(DateTime snapshotDate, ExchangeName exchangeName, ExchangeSite exchangeSite)
        {
            List<SWInstrumentDTO> instruments = new List<SWInstrumentDTO>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                string getInstrumentsSql = @"SELECT
                                            `HashCode`,
                                            `BobId`,
                                            `ExchangeName`,
                                            `ExchangeSite`,
                                            `SymbolExchange`,
                                            `SymbolSW`,
                                            `ExchangeTradingView`,
                                            `SymbolTradingView`,
                                            `ExchangeInstrumentKind`,
                                            `InstrumentKind`,
                                            `BaseCurrency`,
                                            `QuoteCurrency`,
                                            `SettlementCurrency`,
                                            `SWInstrumentTradeable`,
                                            `DerivativeUnderlyingForCurrencyConversion`,
                                            `FuturePeriodicity`,
                                            `ExpiryDateTime`,
                                            `Multiplier`,
                                            `MultiplierCurrencyType`,
                                            `FundingIntervalInMinutes`,
                                            `OptionKind`,
                                            `StrikePrice`,
                                            `ExposureCurrencyType`,
                                            `DefaultQuantityCurrencyType`,
                                            `MinQuantity`,
                                            `MaxQuantityLimit`,
                                            `MaxQuantityMarket`,
                                            `MaxValueLimit`,
                                            `MaxValueMarket`,
                                            `MaxValueCurrency`,
                                            `MinValue`,
                                            `MinValueCurrency`,
                                            `QuantityStepSize`,
                                            `ValueStepSize`,
                                            `MarginAdjustmentIncrementSize`,
                                            `PriceStepSize`,
                                            `BidPriceLimitMultiplierUp`,
                                            `BidPriceLimitMultiplierDown`,
                                            `AskPriceLimitMultiplierUp`,
                                            `AskPriceLimitMultiplierDown`,
                                            `SupportedTimeInForce`,
                                            `ReduceOnlyTIFSupported`,
                                            `PostOnlySupported`,
                                            `MarketOrdersSupported`,
                                            `CanDoNativeAmendOrder`,
                                            `CanCancelAdvancedOrder`,
                                            `MarginModeRequired`,
                                            `NotifyBBOFromOrderBook`,
                                            `ExecutedQuantityMayDifferFromSubmittedQuantityBuy`,
                                            `ExecutedQuantityMayDifferFromSubmittedQuantitySell`,
                                            `ReduceOnlyMarketSupported`,
                                            `SWDisplayBaseCurrency`,
                                            `SWDisplayQuoteCurrency`,
                                            `SWDisplayMultiplier`
                                        FROM Instruments i ";

                var conditions = new List<string>();

                // The date condition is always present, so the WHERE keyword is appended
                // unconditionally below.
                conditions.Add("i.SnapshotDate = @snapshotDate ");

                // A specific exchange adds the exchange filter and the site filter together.
                // exchangeSite is ignored when exchangeName is Aggregated or UNKNOWN.
                if (exchangeName != ExchangeName.Aggregated && exchangeName != ExchangeName.UNKNOWN)
                {
                    conditions.Add("i.ExchangeName = @exchangeName ");
                    conditions.Add("i.ExchangeSite = @exchangeSite ");
                }

                // Conditions are joined with "and", and the ORDER BY returns rows alphabetically
                // by SymbolSW.
                getInstrumentsSql += " WHERE ";
                getInstrumentsSql += String.Join(" and ", conditions);
                getInstrumentsSql += " ORDER BY i.SymbolSW;";

                using (MySqlCommand command = new MySqlCommand(getInstrumentsSql, connection))
                {
                    command.CommandTimeout = 30;
                    command.CommandType = CommandType.Text;

                    // Only the date part is bound, the same reduction UpsertInstruments applies
                    // when writing.
                    command.Parameters.AddWithValue("@snapshotDate", snapshotDate.Date);

                    if (exchangeName != ExchangeName.Aggregated && exchangeName != ExchangeName.UNKNOWN)
                    {
                        command.Parameters.AddWithValue("@exchangeName", (int)exchangeName);
                        command.Parameters.AddWithValue("@exchangeSite", (int)exchangeSite);
                    }

                    await connection.OpenAsync();
                    using var reader = await command.ExecuteReaderAsync();

                    while (reader.Read())
                    {
                        // 54 slots for the 54 selected columns. The indexes below follow SELECT
                        // order, so adding or moving a column means shifting every later index.
                        object[] data = new object[54];
                        reader.GetValues(data);

                        SWInstrumentDTO instrument = new SWInstrumentDTO();
                        instrument.HashCode = ConversionHelper.ParseInto<int>(data[0]);
                        instrument.BobId = ConversionHelper.ParseInto<int>(data[1]);
                        instrument.ExchangeName = (ExchangeName)ConversionHelper.ParseInto<int>(data[2]);
                        instrument.ExchangeSite = (ExchangeSite)ConversionHelper.ParseInto<int>(data[3]);
                        instrument.SymbolExchange = ConversionHelper.ParseInto<string>(data[4]);
                        instrument.SymbolSW = ConversionHelper.ParseInto<string>(data[5]);
                        instrument.ExchangeTradingView = ConversionHelper.ParseInto<string>(data[6]);
                        instrument.SymbolTradingView = ConversionHelper.ParseInto<string>(data[7]);
                        instrument.ExchangeInstrumentKind = (ExchangeInstrumentKind)ConversionHelper.ParseInto<int>(data[8]);
                        instrument.InstrumentKind = (InstrumentKind)ConversionHelper.ParseInto<int>(data[9]);
                        instrument.BaseCurrency = ConversionHelper.ParseInto<string>(data[10]);
                        instrument.QuoteCurrency = ConversionHelper.ParseInto<string>(data[11]);
                        instrument.SettlementCurrency = ConversionHelper.ParseInto<string>(data[12]);
                        instrument.SWInstrumentTradeable = ConversionHelper.ParseInto<bool>(data[13]);
                        instrument.DerivativeUnderlyingForCurrencyConversion = ConversionHelper.ParseInto<bool>(data[14]);
                        instrument.FuturePeriodicity = (FuturePeriodicity)ConversionHelper.ParseInto<int>(data[15]);
                        instrument.ExpiryDateTime = ConversionHelper.ParseInto<DateTime?>(data[16]);
                        instrument.Multiplier = ConversionHelper.ParseInto<decimal?>(data[17]);
                        instrument.MultiplierCurrencyType = (CurrencyType)ConversionHelper.ParseInto<int>(data[18]);
                        instrument.FundingIntervalInMinutes = ConversionHelper.ParseInto<decimal?>(data[19]);
                        instrument.OptionKind = (OptionKind)ConversionHelper.ParseInto<int>(data[20]);
                        instrument.StrikePrice = ConversionHelper.ParseInto<decimal?>(data[21]);
                        instrument.ExposureCurrencyType = (CurrencyType)ConversionHelper.ParseInto<int>(data[22]);
                        instrument.DefaultQuantityCurrencyType = (CurrencyType)ConversionHelper.ParseInto<int>(data[23]);
                        instrument.MinQuantity = ConversionHelper.ParseInto<decimal?>(data[24]);
                        instrument.MaxQuantityLimit = ConversionHelper.ParseInto<decimal?>(data[25]);
                        instrument.MaxQuantityMarket = ConversionHelper.ParseInto<decimal?>(data[26]);
                        instrument.MaxValueLimit = ConversionHelper.ParseInto<decimal?>(data[27]);
                        instrument.MaxValueMarket = ConversionHelper.ParseInto<decimal?>(data[28]);
                        instrument.MaxValueCurrency = ConversionHelper.ParseInto<string>(data[29]);
                        instrument.MinValue = ConversionHelper.ParseInto<decimal?>(data[30]);
                        instrument.MinValueCurrency = ConversionHelper.ParseInto<string>(data[31]);
                        instrument.QuantityStepSize = ConversionHelper.ParseInto<decimal?>(data[32]);
                        instrument.ValueStepSize = ConversionHelper.ParseInto<decimal?>(data[33]);
                        instrument.MarginAdjustmentIncrementSize = ConversionHelper.ParseInto<decimal?>(data[34]);
                        instrument.PriceStepSize = ConversionHelper.ParseInto<decimal?>(data[35]);
                        instrument.BidPriceLimitMultiplierUp = ConversionHelper.ParseInto<decimal?>(data[36]);
                        instrument.BidPriceLimitMultiplierDown = ConversionHelper.ParseInto<decimal?>(data[37]);
                        instrument.AskPriceLimitMultiplierUp = ConversionHelper.ParseInto<decimal?>(data[38]);
                        instrument.AskPriceLimitMultiplierDown = ConversionHelper.ParseInto<decimal?>(data[39]);
                        // The stored comma-separated text is turned back into a list, and an empty
                        // string gives an empty list.
                        instrument.SupportedTimeInForce = CSVToTimeInForceList(ConversionHelper.ParseInto<string>(data[40]));
                        instrument.ReduceOnlyTIFSupported = CSVToTimeInForceList(ConversionHelper.ParseInto<string>(data[41]));
                        instrument.PostOnlySupported = ConversionHelper.ParseInto<bool>(data[42]);
                        instrument.MarketOrdersSupported = ConversionHelper.ParseInto<bool>(data[43]);
                        instrument.CanDoNativeAmendOrder = ConversionHelper.ParseInto<bool>(data[44]);
                        instrument.CanCancelAdvancedOrder = ConversionHelper.ParseInto<bool>(data[45]);
                        instrument.MarginModeRequired = ConversionHelper.ParseInto<bool>(data[46]);
                        instrument.NotifyBBOFromOrderBook = ConversionHelper.ParseInto<bool>(data[47]);
                        instrument.ExecutedQuantityMayDifferFromSubmittedQuantityBuy = ConversionHelper.ParseInto<bool>(data[48]);
                        instrument.ExecutedQuantityMayDifferFromSubmittedQuantitySell = ConversionHelper.ParseInto<bool>(data[49]);
                        instrument.ReduceOnlyMarketSupported = ConversionHelper.ParseInto<bool>(data[50]);
                        instrument.SWDisplayBaseCurrency = ConversionHelper.ParseInto<string>(data[51]);
                        instrument.SWDisplayQuoteCurrency = ConversionHelper.ParseInto<string>(data[52]);
                        instrument.SWDisplayMultiplier = ConversionHelper.ParseInto<int?>(data[53]);

                        instruments.Add(instrument);
                    }
                }
            }

            return instruments;
        }

        /// <summary>
        /// Serialises a time-in-force list as its members' integer values joined by commas; a list
        /// whose members have values 1 and 3 becomes "1,3". Null and empty lists both become an
        /// empty string, so reading back gives an empty list for either.
        /// </summary>
        private static string TimeInForceListToCSV(List<TimeInForce> timesInForce)
        {
            if (timesInForce == null || timesInForce.Count == 0)
                return string.Empty;

            // Select projects each enum to its int before joining, so the text holds numbers
            // rather than names.
            return string.Join(",", timesInForce.Select(t => (int)t));
        }

        /// <summary>
        /// Inverse of TimeInForceListToCSV. Empty entries are dropped, so "1,,3," parses as two
        /// items. Each piece goes through ConversionHelper.ParseInto&lt;int&gt; before the cast,
        /// and the cast accepts numbers that are not defined TimeInForce members.
        /// </summary>
        private static List<TimeInForce> CSVToTimeInForceList(string csv)
        {
            var timesInForce = new List<TimeInForce>();
            if (string.IsNullOrEmpty(csv))
                return timesInForce;

            foreach (var item in csv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                timesInForce.Add((TimeInForce)ConversionHelper.ParseInto<int>(item));
            }

            return timesInForce;
        }

        #endregion
    }
}
