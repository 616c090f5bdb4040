/*
 * Wraps a JsonError for display, copying its endpoint (read from the nested Qp object), raw JSON
 * text and exception into properties set only in the constructor; a null error or a null Qp throws
 * there.
 */
using System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails;

public class JsonErrorViewModel : ViewModelBase
{
    public JsonErrorViewModel(JsonError error)
    {
        Error = error;
        Endpoint = error.Qp.EndPoint;
        Json = error.Json;
        Exception = error.Ex;
    }

    public JsonError Error { get; }

    public string Endpoint { get; private set; }

    public string Json { get; private set; }

    public Exception Exception { get; private set; }
}
