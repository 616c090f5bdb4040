/*
 * Sub-account shape: a name and an ID, main and unified flags, and balances held in a
 * SWConcDictionary keyed by string.
 */
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.Models.Private;

namespace MITEVEX.Engine.Exchanges;

public interface ISWSubAccount
{
    string AccountName { get; set; }
    string AccountId { get; set; }
    bool IsMainAccount { get; set; }
    bool IsUnified { get; set; }
    SWConcDictionary<string, SWBalance> Balances { get; set; }
}
