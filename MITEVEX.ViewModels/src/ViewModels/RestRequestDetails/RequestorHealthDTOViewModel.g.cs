#nullable enable

using VirtualGrid.Common;
using MITEVEX.Models.DTO.Public;
using System;
using System.Buffers;
using System.Reactive.Linq;
using ReactiveUI.Binding;
using ReactiveUI.Binding.Observables;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails;

public sealed class RequestorHealthDTOViewModel : VirtualizedRowViewModel<RequestorHealthDTO, string>
{
    private static readonly DisplayColumn<RequestorHealthDTO, string, string> __HttpRequestorIdColumn = SWRequestorHealthMetaData.Columns.HttpRequestorId;
    public string HttpRequestorId { get; private set; }
    public IObservable<string> ObserveHttpRequestorId() => new PropertyObservable<string>(this, nameof(HttpRequestorId), source => ((RequestorHealthDTOViewModel)source).HttpRequestorId, true);
    
    private static readonly DisplayColumn<RequestorHealthDTO, string, int?> __LoadColumn = SWRequestorHealthMetaData.Columns.Load;
    public int? Load { get; private set; }
    public IObservable<int?> ObserveLoad() => new PropertyObservable<int?>(this, nameof(Load), source => ((RequestorHealthDTOViewModel)source).Load, true);
    
    private static readonly DisplayColumn<RequestorHealthDTO, string, int?> __RPMColumn = SWRequestorHealthMetaData.Columns.RPM;
    public int? RPM { get; private set; }
    public IObservable<int?> ObserveRPM() => new PropertyObservable<int?>(this, nameof(RPM), source => ((RequestorHealthDTOViewModel)source).RPM, true);

    protected override void ApplyPresentationCore(
        RowPresentation<RequestorHealthDTO, string> projection,
        bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        HttpRequestorId = projection.GetProjectedValue(__HttpRequestorIdColumn);
        Load = projection.GetProjectedValue(__LoadColumn);
        RPM = projection.GetProjectedValue(__RPMColumn);
    }
}
