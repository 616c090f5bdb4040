using MITEVEX.Engine.Exchanges.Bybit.Response;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    /// <summary>
    /// What a Bybit key may do and which kind of account it belongs to, from the key's own record
    /// and the account's info: classic, unified 1.0 or 2.0, its margin mode, and which wallet
    /// (account type) holds which instrument kind.
    /// </summary>
    public class BybitAccountConfig
    {
        /// <summary>
        /// Codes the exchange answers when the key lacks the permission for a call.
        /// </summary>
        public HashSet<string> AuthenticationErrors { get; } = ["10005"];

        public Dictionary<string, ExchangeInstrumentKind> BybitCategoryToEikMapping { get; } = new()
        {
            { "spot", ExchangeInstrumentKind.Spot },
            { "linear", ExchangeInstrumentKind.LinearDerivative },
            { "inverse", ExchangeInstrumentKind.InverseDerivative },
        };

        public Dictionary<Bybit_AccountType, ExchangeInstrumentKind> ClassicBybitAccountTypeToEikMapping { get; } = new()
        {
            { Bybit_AccountType.SPOT, ExchangeInstrumentKind.Spot },
            { Bybit_AccountType.CONTRACT, ExchangeInstrumentKind.UnifiedNonSpot },
            { Bybit_AccountType.FUND, ExchangeInstrumentKind.Funding },
        };

        public Dictionary<Bybit_AccountType, ExchangeInstrumentKind> UnifiedBybitAccountTypeToEikMapping { get; } = new()
        {
            { Bybit_AccountType.UNIFIED, ExchangeInstrumentKind.Unified },
            { Bybit_AccountType.CONTRACT, ExchangeInstrumentKind.InverseDerivative },
            { Bybit_AccountType.FUND, ExchangeInstrumentKind.Funding },
        };

        /// <summary>
        /// Coins each ordered pair of wallets can move, filled on first use.
        /// </summary>
        public Dictionary<(Bybit_AccountType, Bybit_AccountType), HashSet<string>> TransferableAccountsAndCoins { get; } = new();

        public Bybit_ApiKeyPermissions Permissions { get; private set; } = new();
        public long UserId { get; private set; }
        public string? ParentId { get; private set; }
        public bool IsMainAccount { get; private set; }

        public bool IsClassicAccount { get; private set; }
        public bool IsUnifiedAccount1 { get; private set; }
        public bool IsUnifiedAccount2 { get; private set; }
        public bool IsIsolatedMarginMode { get; private set; }
        public bool IsPortfolioMarginMode { get; private set; }

        public bool HasSpotTradingPermissions { get; set; }
        public bool HasContractOrderPermissions { get; set; }
        public bool HasContractPositionPermissions { get; set; }
        public bool IsAuthorisedForInternalTransfers { get; set; }
        public bool IsAuthorisedForAccountTransfers { get; set; }

        /// <summary>
        /// The contract wallet backs every derivative on a classic account, and only the inverse ones
        /// on a unified 1.0 account.
        /// </summary>
        public ExchangeInstrumentKind ContractWalletKind => IsClassicAccount ? ExchangeInstrumentKind.UnifiedNonSpot : ExchangeInstrumentKind.InverseDerivative;

        public BybitAccountConfig(Bybit_ApiKeyInfo keyInfo, Bybit_AccountInfo accountInfo)
        {
            UpdateAccountInformation(keyInfo, accountInfo);
        }

        public void UpdateAccountInformation(Bybit_ApiKeyInfo keyInfo, Bybit_AccountInfo accountInfo)
        {
            Permissions = keyInfo.Permissions;
            UserId = keyInfo.UserID;
            ParentId = keyInfo.ParentUid;
            IsMainAccount = keyInfo.IsMaster;

            IsClassicAccount = accountInfo.UnifiedMarginStatus == 1;
            IsUnifiedAccount1 = accountInfo.UnifiedMarginStatus is 3 or 4;
            IsUnifiedAccount2 = accountInfo.UnifiedMarginStatus is 5 or 6;
            IsIsolatedMarginMode = accountInfo.MarginMode == "ISOLATED_MARGIN";
            IsPortfolioMarginMode = accountInfo.MarginMode == "PORTFOLIO_MARGIN";
        }

        public Dictionary<Bybit_AccountType, ExchangeInstrumentKind> GetAccountTypeToEikMapping(bool isUnified)
            => isUnified ? UnifiedBybitAccountTypeToEikMapping : ClassicBybitAccountTypeToEikMapping;

        public bool TryGetExchangeInstrumentKind(Bybit_AccountType accountType, bool isUnified, out ExchangeInstrumentKind kind)
            => GetAccountTypeToEikMapping(isUnified).TryGetValue(accountType, out kind);

        public bool TryGetAccountType(ExchangeInstrumentKind kind, bool isUnified, out Bybit_AccountType accountType)
        {
            foreach (var (type, eik) in GetAccountTypeToEikMapping(isUnified))
            {
                if (eik == kind)
                {
                    accountType = type;
                    return true;
                }
            }
            accountType = default;
            return false;
        }

        /// <summary>
        /// The wallet of this key's own account that holds the kind.
        /// </summary>
        public bool TryGetMainAccountType(ExchangeInstrumentKind kind, out Bybit_AccountType accountType)
            => TryGetAccountType(kind, !IsClassicAccount, out accountType);

        public bool TryGetTransferAccountTypes(ExchangeInstrumentKind from, ExchangeInstrumentKind to, out Bybit_AccountType fromType, out Bybit_AccountType toType)
        {
            toType = default;
            return TryGetMainAccountType(from, out fromType) & TryGetMainAccountType(to, out toType) && fromType != toType;
        }

        /// <summary>
        /// Every ordered pair of this account's wallets, as instrument kinds.
        /// </summary>
        public List<(ExchangeInstrumentKind from, ExchangeInstrumentKind to)> GetPermissibleTransfers()
        {
            var kinds = GetAccountTypeToEikMapping(!IsClassicAccount)
                .Where(m => !(IsUnifiedAccount2 && m.Key == Bybit_AccountType.CONTRACT))
                .Select(m => m.Value)
                .ToList();
            return kinds.SelectMany(from => kinds.Where(to => to != from).Select(to => (from, to))).ToList();
        }
    }
}
