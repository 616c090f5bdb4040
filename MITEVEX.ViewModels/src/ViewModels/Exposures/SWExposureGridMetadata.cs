/*
 * Declares the typed column descriptors for a grid whose rows are SWExposureDTO objects, one
 * static readonly field per column, all keyed by int. Each field's last type argument is the type
 * of value that column shows: strings, currency amounts, a decimal, or nullable types that allow
 * an empty cell. Being static readonly, each field can be set only by a static initializer or
 * static constructor of Columns.
 */
using System.Collections.Generic;
using VirtualGrid.Common;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

public partial class SWExposureGridMetadata
{
    public static partial class Columns
    {
        /// <summary>
        /// Unlike the other columns, its value type matches the int key type that every column here
        /// shares.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, int> UniqueId;

        /// <summary>
        /// Declared nullable, so a row's cell may hold no exchange at all.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, ExchangeName?> Exchange;

        public static readonly DisplayColumn<SWExposureDTO, int, SymbolValue?> SymbolSW;

        public static readonly DisplayColumn<SWExposureDTO, int, ExchangeSite?> Site;

        public static readonly DisplayColumn<SWExposureDTO, int, string> Coin;

        public static readonly DisplayColumn<SWExposureDTO, int, SWDataType?> DataType;

        public static readonly DisplayColumn<SWExposureDTO, int, string> Classification;

        /// <summary>
        /// Columns ending in Uc carry the same measure in the user currency, which the UserCurrency
        /// column names.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EffectiveExposure;

        public static readonly DisplayColumn<SWExposureDTO, int, string> Underlying;

        /// <summary>
        /// Exposure columns that name a source (wallet balance, NAV, positions, UPnL) use
        /// CurrencyValue, the same non-nullable type as EffectiveExposure.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EeFromWalletBalance;

        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EEFromNav;

        /// <summary>
        /// Spelled with upper-case UC, yet it belongs to the same user-currency group as the Uc
        /// columns.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EeFromWalletBalanceUC;

        public static readonly DisplayColumn<SWExposureDTO, int, PositionSide?> Side;

        /// <summary>
        /// Pairs with EeFromUPnL below, which carries the same measure outside the user currency.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EEFromUPnLUc;

        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EeFromNavUc;

        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EeFromPositions;

        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EeFromPositionsUc;

        public static readonly DisplayColumn<SWExposureDTO, int, string> AccountName;

        /// <summary>
        /// Shares the SymbolValue? type with SymbolSW, so both symbol columns format alike.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, SymbolValue?> SymbolExchange;

        public static readonly DisplayColumn<SWExposureDTO, int, string> UserCurrency;

        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EeFromUPnL;

        public static readonly DisplayColumn<SWExposureDTO, int, CurrencyValue> EffectiveExposureUc;

        /// <summary>
        /// A bare decimal rather than a CurrencyValue, so this column carries no currency; it may
        /// also be empty.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, decimal?> Perc_EE;

        public static readonly DisplayColumn<SWExposureDTO, int, string> AssetType;

        /// <summary>
        /// A string, unlike UniqueId, which is an int.
        /// </summary>
        public static readonly DisplayColumn<SWExposureDTO, int, string> ApiKeyUniqueId;
    }
}
