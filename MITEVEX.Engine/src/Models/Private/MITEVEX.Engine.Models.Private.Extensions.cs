using System.Collections.Concurrent;
using System.Reflection;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Engine.Models.Private
{
    /// <summary>
    /// Copy what the client side receives onto the models the engine keeps: every property of the
    /// incoming record that the model has under the same name and type is set through the model's
    /// own setter, so a changed value marks the model dirty.
    /// </summary>
    public static class SWEngineModelsPrivateExtensions
    {
        private static readonly ConcurrentDictionary<(Type, Type), (PropertyInfo From, PropertyInfo To)[]> _propertyPairs = new();

        public static void Update(this SWBalance instance, SWBalanceDTO incoming) => CopyProperties(incoming, instance);

        public static void Update(this SWPosition instance, SWPositionAPIDTO incoming) => CopyProperties(incoming, instance);

        public static void Update(this SWOrder instance, SWOrderAPIDTO incoming) => CopyProperties(incoming, instance);

        public static void Update(this SWFill instance, SWFillAPIDTO incoming) => CopyProperties(incoming, instance);

        public static void Update(this AccountInstrument instance, AccountInstrumentDTO incoming) => CopyProperties(incoming, instance);

        private static void CopyProperties<TFrom>(TFrom incoming, object instance)
        {
            var pairs = _propertyPairs.GetOrAdd((typeof(TFrom), instance.GetType()), key =>
            {
                var targets = key.Item2.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
                return key.Item1.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && targets.TryGetValue(p.Name, out var target) && target.PropertyType == p.PropertyType)
                    .Select(p => (p, targets[p.Name])).ToArray();
            });
            foreach (var (from, to) in pairs)
            {
                to.SetValue(instance, from.GetValue(incoming));
            }
        }
    }
}
