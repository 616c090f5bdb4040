using System;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Shared.Interfaces;

/// <summary>A database transaction; disposing it without a commit rolls it back.</summary>
public interface ITransaction : IDisposable, IAsyncDisposable
{
    void Commit();
    Task CommitAsync(CancellationToken ct = default);
    void Rollback();
    Task RollbackAsync(CancellationToken ct = default);
}
