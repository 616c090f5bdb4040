using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Shared.Interfaces;

/// <summary>The owner of a transaction, which a <see cref="ITransaction"/> commits, rolls back and ends through.</summary>
public interface ITransactionable
{
    void CommitTransaction(int timeoutMs = -1);
    Task CommitTransactionAsync(CancellationToken ct = default);
    void RollbackTransaction();
    Task RollbackTransactionAsync();
    void EndTransaction();
}
