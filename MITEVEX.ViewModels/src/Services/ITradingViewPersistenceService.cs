/*
 * Defines the operations a TradingView persistence service handles through a single ExecuteAsync
 * entry point. Each request's data is passed as a JSON element and the result comes back untyped.
 */
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.Services;

public enum TradingViewPersistenceOperation
{
    Bootstrap,
    ApplySettings,
    GetAllCharts,
    SaveChart,
    GetChartContent,
    RemoveChart,
    GetAllStudyTemplates,
    SaveStudyTemplate,
    GetStudyTemplateContent,
    RemoveStudyTemplate,
    GetDrawingTemplates,
    SaveDrawingTemplate,
    LoadDrawingTemplate,
    RemoveDrawingTemplate,
    GetAllChartTemplates,
    SaveChartTemplate,
    GetChartTemplateContent,
    RemoveChartTemplate,
    SaveLineToolsAndGroups,
    LoadLineToolsAndGroups
}

public interface ITradingViewPersistenceService
{
    Task<object?> ExecuteAsync(TradingViewPersistenceOperation operation, System.Text.Json.JsonElement payload);
}
