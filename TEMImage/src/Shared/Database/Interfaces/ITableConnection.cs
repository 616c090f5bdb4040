using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Shared.Database.Interfaces;

/// <summary>A connection of its own to one table, with its own transactions.</summary>
public interface ITableConnection<TTable> : IDatabaseTransaction<ITableConnection<TTable>>
    where TTable : class, new()
{
    bool IsConnected { get; }
    bool Insert(TTable model, int timeoutMs = -1);
    Task<bool> InsertAsync(TTable model, CancellationToken ct = default);
    IQueryable<TTable> Query();
    SQLiteCommand CreateCommand();
}
