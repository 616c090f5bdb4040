/*
 * Serves view models that are themselves the source items, using an identity mapping and null for
 * the base's third argument.
 */
using DynamicData;
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.ViewModels.Services
{
    public class ViewModelProvider<TViewModel, TKey> : ViewModelProvider<TViewModel, TViewModel, TKey> where TViewModel : class
    {
        public ViewModelProvider(Func<TViewModel, TKey> keySelector, TimeSpan? batchInterval = null) : base(keySelector, x => x, null, batchInterval)
        {
        }
    }
}
