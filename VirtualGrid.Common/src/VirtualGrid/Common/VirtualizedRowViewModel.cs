using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace VirtualGrid.Common;

/// <summary>
/// This row viewmodel is effectively a wrapper/proxy for the underlying model. 
/// </summary>
/// <typeparam name="T">The underlying model type.</typeparam>
/// <typeparam name="TKey">The unique key type</typeparam>
public abstract class VirtualizedRowViewModel<T, TKey> : ViewModelBase,
                                               IRowViewModel
    where T : class {
    /// <summary>
    /// This is a new value per view model instance. Because instances are rebound to other rows, it
    /// identifies the view model, not the row.
    /// </summary>
    public Guid Guid = Guid.NewGuid();
    private RowPresentation<T, TKey>? _presentation;
    private bool _hasCachedSentiment;
    private Sentiment _cachedSentiment;
        public VirtualizedRowViewModel() 
        {
          
        }

    /// <summary>
    /// This throws until ApplyPresentation has run at least once. Every member that reads it, from
    /// Row to Sentiment, throws on a fresh instance.
    /// </summary>
    protected RowPresentation<T, TKey> Presentation {
        get {
            if (_presentation is null) {
                throw new InvalidOperationException("Presentation has not been applied yet.");
            }

            return _presentation;
        }
    }

    internal RowPresentation<T, TKey> CurrentPresentation => Presentation;
    public ICommand ToggleGroupCommand { get; set; }

    public T Row => Presentation.Row;
   
    public object Model => Row;
    public bool IsGroup => Presentation.IsGroup;
    public bool IsDataRow => Presentation.IsDataRow;
    public string GroupName => Presentation.GroupName;
    public string GroupValue => Presentation.GroupValue;
    public bool GroupIsCollapsed => Presentation.GroupIsCollapsed;
    public int GroupDepth => Presentation.GroupDepth;
    /// <summary>
    /// A data row always reports 0, whatever DescendentLeafCount holds.
    /// </summary>
    public int Descendents => Presentation.IsGroup? Presentation.DescendentLeafCount : 0;
    public GroupPathKey GroupPathKey => Presentation.GroupPathKey;
    public bool Selected => Presentation.Selected;
   
    public bool IsPlaceholder => Presentation.IsPlaceholder;
    public ProjectionKey<TKey> EffectiveKey => Presentation.EffectiveKey;
    /// <summary>
    /// This falls back to the string GroupValue when no typed group value is set.
    /// </summary>
    public object? Grouped => Presentation.TypedGroupValue ?? Presentation.GroupValue;
    public Sentiment GetSentiment<TValue>(DisplayColumn<T, TKey, TValue> column) => Presentation.GetSentiment(column);
    public Sentiment GetSentiment(DisplayColumn<T, TKey> column) => Presentation.GetSentiment(column);

    public Sentiment Sentiment
    {
        get
        {
            // The cache lasts only until the next ApplyPresentation, which clears the flag.
            if (_hasCachedSentiment)
            {
                return _cachedSentiment;
            }

            var column = SentimentColumn;
            // A null SentimentColumn gives Neutral, and that result is cached too.
            _cachedSentiment = column is null ? Sentiment.Neutral : GetSentiment(column);
            _hasCachedSentiment = true;
            return _cachedSentiment;
        }
    }

    // Optional: dervied classes can define which is the sentiment column to evaluate.
    protected virtual DisplayColumn<T, TKey>? SentimentColumn => null;

    internal bool ApplyPresentation(RowPresentation<T, TKey> presentation) {
        ArgumentNullException.ThrowIfNull(presentation);
        // This is false when the same presentation object is applied again. The cache is still
        // cleared and bindings are still refreshed in that case.
        var replacedInstance = !ReferenceEquals(_presentation, presentation);
        _presentation = presentation;
        // The cache is reset before ApplyPresentationCore, so an override that reads Sentiment
        // evaluates it against the new presentation.
        _hasCachedSentiment = false;

        // This runs before RaiseAll, so any state a derived class sets here is ready before
        // bindings re-read the properties.
        ApplyPresentationCore(presentation, replacedInstance);
        RaiseAll();
        return replacedInstance;
    }

    protected virtual void ApplyPresentationCore(RowPresentation<T, TKey> presentation, bool replacedInstance) {
    }


    // -----------------------------------------------------------------------
    // RaiseAll — fires a PropertyChanged with an empty string name.
    //
    // This tells the data-binding engine to re-evaluate every public
    // member on this object.  It is intentionally coarse-grained: because the
    // view model is a pooled instance being rebound to a new row, we cannot
    // know which individual properties changed, so we invalidate them all.
    //
    // This method is called by ApplyPresentation() after the new presentation
    // has been applied, so the UI will never see a partially-updated state.
    // -----------------------------------------------------------------------

    private void RaiseAll() {
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>
/// Default row view model for cases where user does not define a custom row viewmodel type.
/// </summary>
internal sealed class DefaultVirtualizedRowViewModel<T, TKey> : VirtualizedRowViewModel<T, TKey>
    where T : class {
}
