/*
 * Registers the export feature's repositories, adapters, export use cases, view models, dialogs
 * and dialog service with the dependency injection container. Seven implementations share the
 * IModelExporter service type, so a consumer that asks for IEnumerable<IModelExporter> receives
 * all of them in registration order, while a request for a single IModelExporter gets the last one
 * registered, PdfReportExportUseCase. Services registered as singletons are shared for the
 * container's lifetime, and the transient ones are created anew on each resolution.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.Export.Data.Adapters;
using TEMImage.Shared.Interfaces;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Features.Export.Domain.UseCases;
using TEMImage.Features.Export.Data.Repositories;
using TEMImage.Features.Export.Presentation.ViewModels;
using TEMImage.Features.Export.Presentation.Views;
using TEMImage.Features.Export.Service;
using TEMImage.Shared.Contracts.Export;
using TEMImage.Shared.Extensions;

namespace TEMImage.Features.Export;

public class ExportFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.AddTransient<IDataRepository, DataRepository>();
        services.AddTransient<IProjectInfoRepository, ProjectInfoRepository>();
        services.AddTransient<IModelRepository, ModelRepository>();
        // Singleton, so one map repository and one HTTP client factory are shared by every
        // transient service that depends on them.
        services.AddSingleton<IMapRepository, MapRepository>();
        services.AddSingleton<IExportHttpClientFactory, ExportHttpClientFactory>();
        services.AddTransient<IColorPalettePort, ColorPaletteService>();
        // The container uses the longest constructor whose parameters it can resolve, so the
        // settings contract is injected only when it is registered.
        services.AddSingleton<IColorScaleSettingsPort, ColorScaleSettingsPortAdapter>();
        services.AddSingleton<IModelDisplayUnit, ModelDisplayUnitAdapter>();
        services.AddTransient<ICreatePdf, CreatePdf>();
        services.AddTransient<IGpsExporter, GpsShapefileExportUseCase>();
        // Registration order here fixes the order in which exporters are enumerated.
        services.AddTransient<IModelExporter, XyzExportUseCase>();
        services.AddTransient<IModelExporter, KeyholeMarkupExportUseCase>();
        services.AddTransient<IModelExporter, VisualizationToolkitExportUseCase>();
        services.AddTransient<IModelExporter, DatExportUseCase>();
        services.AddTransient<IModelExporter, LeapfrogCsvExportUseCase>();
        services.AddTransient<IModelExporter, GeneralCsvExportUseCase>();
        services.AddTransient<IModelExporter, PdfReportExportUseCase>();
        services.AddTransient<IGetProjectsUseCase, GetProjectsUseCase>();
        services.AddTransient<IGetInversionsUseCase, GetInversionsUseCase>();
        services.AddTransient<GpsExportViewModel>();
        services.RegisterDialog<GpsExportView, ExportDataDialogInfo>(false);
        services.AddTransient<ModelExportViewModel>();
        services.RegisterDialog<ModelExportView, ExportModelDialogInfo>(false);
        services.AddTransient<IExportDialogContract, ExportDialogService>();
    }
}
