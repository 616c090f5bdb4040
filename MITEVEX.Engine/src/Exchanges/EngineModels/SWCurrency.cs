/*
 * Holds one currency's values in a private DTO and tracks whether they changed. Each setter
 * writes, and sets IsDirty, only when the new value differs; GetDTO hands out a copy. Nothing here
 * ever clears IsDirty.
 */
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public;

namespace MITEVEX.Engine.EngineModels.Public
{
    /// <summary>
    /// One currency of one exchange: its exchange code and its MITEVEX name.
    /// </summary>
    public class SWCurrency : IGetDTO<SWCurrencyDTO>
    {
        /// <summary>
        /// Starts empty and is replaced only by the copy the DTO constructor makes.
        /// </summary>
        private SWCurrencyDTO _dto = new();

        public SWCurrency() { }

        /// <summary>
        /// Starts from a copy of dto.
        /// </summary>
        public SWCurrency(SWCurrencyDTO dto)
        {
            _dto = dto with { };
        }

        public bool IsDirty { get; set; }

        public int BobId
        {
            get => _dto.BobId;
            set
            {
                // Setting BobId to 3 when it is already 3 leaves IsDirty as it was; setting it
                // from 3 to 4 sets it.
                if (!EqualityComparer<int>.Default.Equals(_dto.BobId, value))
                {
                    _dto.BobId = value;
                    IsDirty = true;
                }
            }
        }
        public string CurrencySW
        {
            get => _dto.CurrencySW;
            set
            {
                // The default string comparison is case-sensitive, so "usd" over "USD" counts as a
                // change and marks the currency dirty.
                if (!EqualityComparer<string>.Default.Equals(_dto.CurrencySW, value))
                {
                    _dto.CurrencySW = value;
                    IsDirty = true;
                }
            }
        }
        public string CurrencyExchange
        {
            get => _dto.CurrencyExchange;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.CurrencyExchange, value))
                {
                    _dto.CurrencyExchange = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Takes over incoming's values; only a real change marks this dirty.
        /// </summary>
        public void Update(SWCurrency incoming)
        {
            BobId = incoming.BobId;
            CurrencySW = incoming.CurrencySW;
            CurrencyExchange = incoming.CurrencyExchange;
        }

        public SWCurrencyDTO GetDTO() => _dto with { };
    }
}
