using System.Collections.Concurrent;

namespace MITEVEX.Engine.Utilities;

/// <summary>
/// A thread-safe dictionary with snapshot lists of its keys and values and a bulk replace.
/// </summary>
public class SWConcDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue> where TKey : notnull
{
    public SWConcDictionary() { }

    public SWConcDictionary(IEnumerable<KeyValuePair<TKey, TValue>> collection) : base(collection) { }

    public List<TKey> KeysList => Keys.ToList();

    public List<TValue> ValuesList => Values.ToList();

    /// <summary>
    /// Makes this dictionary hold exactly the entries of source: keys missing from source are
    /// removed, the others added or overwritten.
    /// </summary>
    public void UpdateToOnly(IDictionary<TKey, TValue> source)
    {
        foreach (var key in Keys)
        {
            if (!source.ContainsKey(key))
                TryRemove(key, out _);
        }
        foreach (var pair in source)
            this[pair.Key] = pair.Value;
    }
}
