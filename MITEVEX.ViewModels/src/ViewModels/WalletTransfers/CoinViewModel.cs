/*
 * Holds one coin's balances for display as observable properties, with Name as its identity.
 * Equality, hashing and ordering all use Name alone. A newer instance for the same coin can
 * therefore be matched to an existing one and its values copied across with Update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers
{
    public partial class CoinViewModel : ViewModelBase, IComparable
    {
        [ObservableProperty]
        public partial string Name { get; private set; }

        [ObservableProperty]
        public partial decimal? BaseCurrencyAvailable { get; private set; }

        [ObservableProperty]
        public partial string UserCurrency { get; private set; }

        [ObservableProperty]
        public partial decimal? UserCurrencyAvailable { get; private set; }
        public DateTime Timestamp { get; private set; }

        public CoinViewModel(string name, decimal? baseCurrencyAvailable, string userCurrency, decimal? userCurrencyAvailable, DateTime timestamp)
        {
            Name = name;
            BaseCurrencyAvailable = baseCurrencyAvailable;
            UserCurrency = userCurrency;
            UserCurrencyAvailable = userCurrencyAvailable;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Two coins are equal when their Names match, whatever their balances or timestamps. An
        /// object of any other type is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is CoinViewModel item)
            {
                if (Name == item.Name)
                {
                    return true;
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            return string.GetHashCode(Name.AsSpan());
        }

        /// <summary>
        /// Ordering uses string.CompareTo on Name, which is culture-sensitive. Any object that is
        /// not a CoinViewModel compares as 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is CoinViewModel item)
            {
                return Name.CompareTo(item.Name);
            }

            return 0;
        }

        /// <summary>
        /// Name is left alone because it is the identity that pairs this instance with update. The
        /// observable properties are set through their generated setters.
        /// </summary>
        public void Update(CoinViewModel update)
		{
            BaseCurrencyAvailable = update.BaseCurrencyAvailable;
            UserCurrency = update.UserCurrency;
            UserCurrencyAvailable = update.UserCurrencyAvailable;
            Timestamp = update.Timestamp;
        }
    }
}
