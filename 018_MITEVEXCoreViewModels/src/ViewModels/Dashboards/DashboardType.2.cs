using System.Text.Json.Serialization;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

/// <summary>
/// Serialized through a custom JSON converter instead of default enum handling.
/// </summary>
[JsonConverter(typeof(DashboardTypeJsonConverter))]
public enum DashboardType
{
    Dma,
    InstrumentLink,
    TaskManager
}
