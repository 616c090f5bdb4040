/*
 * Ties a chart presentation to a user control's life in the visual tree. Attaching or a
 * DataContext change starts the runtime, then creates or reuses a presentation for the model,
 * places it in the host and initializes it. Detach bumps a generation counter so any attach still
 * awaiting drops its work.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using MITEVEX.TradingView;
using System.Runtime.CompilerServices;

namespace MITEVEX.Views.Views.DMA.Chart;

internal sealed class ChartViewAttachment<TModel,TPresentation>
    where TModel:class
    where TPresentation:ChartPresentationHost
{
    readonly UserControl _owner;
    readonly ContentControl _host;
    readonly Func<TPresentation> _create;
    readonly Func<TModel,TPresentation,TradingViewProductConfiguration,Task> _initialize;
    readonly Func<TModel,TPresentation,TradingViewProductConfiguration,Task> _retryInitialize;
    readonly Action<TModel,Exception> _reportError;
    readonly Func<Task<TradingViewProductConfiguration>> _start;
    /// <summary>
    /// Static and weakly keyed, so every attachment with the same type arguments reuses one
    /// presentation per model object while that model lives.
    /// </summary>
    static readonly ConditionalWeakTable<TModel,TPresentation> Presentations
        =new();

    TModel? _model;
    TPresentation? _presentation;
    long _generation;

    public ChartViewAttachment(UserControl owner,ContentControl host,
        Func<TPresentation> create,
        Func<TModel,TPresentation,TradingViewProductConfiguration,Task> initialize,
        Action<TModel,Exception> reportError,
        Func<Task<TradingViewProductConfiguration>>? start=null,
        Func<TModel,TPresentation,TradingViewProductConfiguration,Task>?
        retryInitialize=null)
    {
        _owner=owner;
        _host=host;
        _create=create;
        _initialize=initialize;
        _retryInitialize=retryInitialize??initialize;
        _reportError=reportError;
        _start=start??TradingViewProductRuntime.StartAsync;
        owner.AttachedToVisualTree+=(_,_)=>AttachAsync();
        owner.DetachedFromVisualTree+=(_,_)=>Detach();
        // Detach clears _model first; otherwise the same-model guard in AttachAsync would skip the
        // reattach.
        owner.DataContextChanged+=(_,_)=>{Detach();AttachAsync();};
    }

    public Task RetryAsync()
    {
        Detach();
        return AttachAsync(manualRetry:true);
    }

    void Detach()
    {
        _generation++;
        _presentation?.Detach(_host);
        _presentation=null;
        _model=null;
    }

    async Task AttachAsync(bool manualRetry=false)
    {
        if(_owner.GetVisualRoot()is null)return;
        if(_owner.DataContext is not TModel model)return;
        // Already attached, or attaching, for this exact model.
        if(ReferenceEquals(_model,model))return;
        _model=model;
        var generation=++_generation;

        try
        {
            var config=await _start();
            // The await may outlive a detach or model change; a changed generation marks this
            // attempt as stale.
            if(generation!=_generation||!ReferenceEquals(_owner.DataContext,model)
                ||_owner.GetVisualRoot()is null)
                return;
            _presentation=Presentations.GetValue(model,_ => _create());
            _presentation.Attach(_host);
            await(manualRetry?_retryInitialize:_initialize)(model,_presentation,config);
        }
        catch(Exception ex)
        {
            // A stale attempt fails silently; clearing _model lets a later attach or RetryAsync
            // try the same model again.
            if(generation!=_generation)return;
            _model=null;
            _reportError(model,ex);
        }
    }
}
