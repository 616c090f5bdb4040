/*
 * Holds one account's identity flags and its balances keyed by string, and turns them into a flat
 * DTO for sending out. The DTO carries, in a List, whatever each balance's own GetDTO returns, not
 * the keyed collection.
 */
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Models.Private
{
    /// <summary>
    /// One account under an exchange login, with its balances.
    /// </summary>
    public class SWSubAccount : ISWSubAccount
    {
        public string AccountName { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public bool IsMainAccount { get; set; }
        public bool IsUnified { get; set; }
        public SWConcDictionary<string, SWBalance> Balances { get; set; } = new();

        /// <summary>
        /// An empty Balances gives an empty list. The list is built fresh on each call, so changing
        /// it never reaches this account.
        /// </summary>
        public SWSubAccountDTO GetDTO() => new()
        {
            AccountName = AccountName,
            AccountId = AccountId,
            IsMainAccount = IsMainAccount,
            IsUnified = IsUnified,
            Balances = Balances.Values.Select(b => b.GetDTO()).ToList(),
        };
    }
}

namespace MITEVEX.Models.DTO.Private
{
    /// <summary>
    /// Record equality compares Balances by List reference, so two DTOs with equal but separate
    /// lists are not equal.
    /// </summary>
    public record SWSubAccountDTO
    {
        public string AccountName { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public bool IsMainAccount { get; set; }
        public bool IsUnified { get; set; }
        public List<SWBalanceDTO> Balances { get; set; } = new();
    }
}
