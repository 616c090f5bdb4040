/*
 * Async calls to the billing web service: account, deposits, payment history, daily tallies,
 * credit use by exchange and by user, outstanding payments and affiliates, plus creating a payment
 * request and checking its status.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    public interface IBillingWebservice
    {
        Task<BillingAccount?> GetBillingAccount();
        Task<List<BillingDeposit>> GetRecentDeposits();
        Task<List<RunningDailyTallyItem>> GetRunningTally();
        Task<RunningDailyTallyItem?> GetLatestRunningTotalItem();
        Task<List<CreditsUsedByExchange>> GetCreditsUsedByExchange();
        Task<List<CreditsUsedByUser>> GetDailyCreditsUsedByUser();
        Task<List<OutstandingTransaction>> GetAllIncompletePayments();
        Task<List<BillingDeposit>> GetPaymentHistory();
        Task<UserAffiliates?> GetUserAffiliates();
        Task<PaymentStatusResult> GetPaymentStatus(string alfaCoinsTransactionId);
        /// <summary>
        /// Takes a currency code and a USD amount; a payment's status is then read through
        /// GetPaymentStatus by transaction id.
        /// </summary>
        Task<PaymentRequestResult> CreatePaymentRequest(string currency, decimal amountUSD);
        Task<bool> UpdateUserAffiliate(string newCode);
        Task<bool> CheckAffiliateCodeStatus(string affiliateCode);
    }
}
