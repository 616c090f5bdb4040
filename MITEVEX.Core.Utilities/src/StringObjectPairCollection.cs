namespace MITEVEX.Core.Utilities
{
    /// <summary>
    /// Ordered key/value pairs for request parameters and headers. Add keeps duplicates, in the
    /// order they were added, as query strings allow; AddOrOverride replaces the first pair with
    /// the key.
    /// </summary>
    public class StringObjectPairCollection : List<KeyValuePair<string, object>>
    {
        public IEnumerable<string> Keys => this.Select(pair => pair.Key);

        public void Add(string key, object value) => Add(new KeyValuePair<string, object>(key, value));

        public void AddOrOverride(string key, object value)
        {
            int index = FindIndex(pair => pair.Key == key);
            if (index >= 0)
                this[index] = new KeyValuePair<string, object>(key, value);
            else
                Add(key, value);
        }
    }
}
