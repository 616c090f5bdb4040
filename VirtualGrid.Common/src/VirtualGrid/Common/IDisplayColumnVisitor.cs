using System.Linq.Expressions;

namespace VirtualGrid.Common;

/// <summary>
/// Visitor over typed display columns.
/// </summary>
public interface IDisplayColumnVisitor<T, TKey, out TResult> where T : class
{
    /// <summary>
    /// The generic method hands the visitor each column with its concrete TValue.
    /// </summary>
    TResult Visit<TValue>(DisplayColumn<T, TKey, TValue> column);
}
