/*
 * Holds one account's settings for one instrument, such as position mode, margin mode, leverage,
 * position limits and whether the instrument is tradeable for the account, on top of the
 * instrument data inherited from SWInstrument. Every value lives in the AccountInstrumentDTO that
 * the constructor stores in the inherited _dto field, and each property reads or writes that
 * object through GetTypedDTO. Writable setters only change the DTO and raise IsDirty when the new
 * value differs. GetDTO hands out a copy with HedgeMode recomputed from PositionMode.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Models;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Models.Private
{
    [GenerateUpdateMethod(typeof(ISWInstrument))]
    [GenerateUpdateMethod(typeof(AccountInstrumentDTO))]
    public class AccountInstrument : SWInstrument, IAccountInstrument
    {
        /// <summary>
        /// The constructor is the only place ApiKeyUniqueId is set, and it replaces _dto with an
        /// AccountInstrumentDTO; every typed accessor below depends on that replacement having
        /// happened.
        /// </summary>
        public AccountInstrument(string apiKeyUniqueId)
        {
            _dto = new AccountInstrumentDTO()
            {
                ApiKeyUniqueId = apiKeyUniqueId
            };
        }

        #region AccountInstrument Specific Properties
        /// <summary>
        /// The cast throws InvalidCastException if _dto ever holds anything other than an
        /// AccountInstrumentDTO.
        /// </summary>
        private AccountInstrumentDTO GetTypedDTO() => (AccountInstrumentDTO)_dto;

        /// <summary>
        /// Setters follow one pattern: compare, write only on a difference, then raise IsDirty.
        /// Assigning the value already stored leaves IsDirty untouched, so a round of identical
        /// writes keeps a clean instance clean.
        /// </summary>
        public bool AccountInstrumentTradeable
        {
            get => GetTypedDTO().AccountInstrumentTradeable;
            set
            {
                if (GetTypedDTO().AccountInstrumentTradeable != value)
                {
                    GetTypedDTO().AccountInstrumentTradeable = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Derived from PositionMode, so it stays in step with it; writes are ignored, and callers
        /// change hedging by setting PositionMode to Hedge.
        /// </summary>
        public bool HedgeMode
        {
            get => this.GetIsHedgeMode();
            set { } //read only
        }
        public PositionMode PositionMode
        {
            get => GetTypedDTO().PositionMode;
            set
            {
                if (GetTypedDTO().PositionMode != value)
                {
                    GetTypedDTO().PositionMode = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public bool CanAdjustHedgeMode
        {
            get => GetTypedDTO().CanAdjustHedgeMode;
            set
            {
                if (GetTypedDTO().CanAdjustHedgeMode != value)
                {
                    GetTypedDTO().CanAdjustHedgeMode = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        /// <summary>
        /// The setter discards any value, so object initialisers or copy routines that assign this
        /// property have no effect.
        /// </summary>
        public string ApiKeyUniqueId
        {
            get => GetTypedDTO().ApiKeyUniqueId;
            set { } //this can only be set through the constructor
        }
        /// <summary>
        /// Nullable comparison: null to 5 counts as a change and marks dirty, while null to null
        /// does not.
        /// </summary>
        public decimal? MaxPositionQuantity
        {
            get => GetTypedDTO().MaxPositionQuantity;
            set
            {
                if (GetTypedDTO().MaxPositionQuantity != value)
                {
                    GetTypedDTO().MaxPositionQuantity = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public decimal? MaxPositionValue
        {
            get => GetTypedDTO().MaxPositionValue;
            set
            {
                if (GetTypedDTO().MaxPositionValue != value)
                {
                    GetTypedDTO().MaxPositionValue = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        /// <summary>
        /// String inequality is ordinal and case-sensitive, so changing "usd" to "USD" counts as a
        /// change.
        /// </summary>
        public string MaxPositionValueCurrency
        {
            get => GetTypedDTO().MaxPositionValueCurrency;
            set
            {
                if (GetTypedDTO().MaxPositionValueCurrency != value)
                {
                    GetTypedDTO().MaxPositionValueCurrency = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public MarginMode MarginMode
        {
            get => GetTypedDTO().MarginMode;
            set
            {
                if (GetTypedDTO().MarginMode != value)
                {
                    GetTypedDTO().MarginMode = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public AdjustmentLevel MarginModeAdjustmentLevel
        {
            get => GetTypedDTO().MarginModeAdjustmentLevel;
            set
            {
                if (GetTypedDTO().MarginModeAdjustmentLevel != value)
                {
                    GetTypedDTO().MarginModeAdjustmentLevel = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public decimal? CrossMarginLeverage
        {
            get => GetTypedDTO().CrossMarginLeverage;
            set
            {
                if (GetTypedDTO().CrossMarginLeverage != value)
                {
                    GetTypedDTO().CrossMarginLeverage = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public decimal? IsolatedMarginLeverage
        {
            get => GetTypedDTO().IsolatedMarginLeverage;
            set
            {
                if (GetTypedDTO().IsolatedMarginLeverage != value)
                {
                    GetTypedDTO().IsolatedMarginLeverage = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public AdjustmentLevel CrossMarginLeverageAdjustmentLevel
        {
            get => GetTypedDTO().CrossMarginLeverageAdjustmentLevel;
            set
            {
                if (GetTypedDTO().CrossMarginLeverageAdjustmentLevel != value)
                {
                    GetTypedDTO().CrossMarginLeverageAdjustmentLevel = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public AdjustmentLevel IsolatedMarginLeverageAdjustmentLevel
        {
            get => GetTypedDTO().IsolatedMarginLeverageAdjustmentLevel;
            set
            {
                if (GetTypedDTO().IsolatedMarginLeverageAdjustmentLevel != value)
                {
                    GetTypedDTO().IsolatedMarginLeverageAdjustmentLevel = value;
                    if (!IsDirty) IsDirty = true;
                }
            }
        }
        public bool GetIsHedgeMode() => PositionMode == PositionMode.Hedge;

        /// <summary>
        /// The with expression yields a shallow copy, so callers cannot alter this instance's state
        /// through the result. HedgeMode is filled from PositionMode at that moment rather than
        /// taken from whatever the stored DTO holds.
        /// </summary>
        public AccountInstrumentDTO GetDTO() => GetTypedDTO() with
        {
            HedgeMode = this.HedgeMode
        };
        #endregion


    }
}
