/*
 * Wires the file import feature into the dependency injection container when RegisterFeature is
 * called with the application's service collection. Most services are transient. The localized
 * messages and the three interface-typed setting readers are singletons. Each settings class is
 * registered once by its concrete type and then exposed again under its interface type. The import
 * dialog is tied to its view, its contract service and its view model. Registration order does not
 * affect resolution, because the container builds each service only when it is first requested.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.FileImport.Data.Services;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Implementations;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Features.FileImport.Presentation.ViewModels;
using TEMImage.Features.FileImport.Presentation.Views;
using TEMImage.Features.FileImport.Service;
using TEMImage.Features.FileImport.Settings;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.DataImport;
using TEMImage.Shared.Contracts.LineIntervals;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Features.FileImport;

public class FileImportFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        // Transient registrations give every constructor injection a fresh instance, so the
        // container shares no instance of these services between consumers.
        services.AddTransient<IFileSearchService, FileSearchService>();
        services.AddTransient<IFileAndRawDataRepository, FileAndDataRepository>();
        services.AddTransient<IProjectInfoRepository, ProjectInfoRepository>();
        services.AddTransient<IFilteringService, FilteringService>();
        services.AddTransient<IFileValidationUseCase, FileValidationUseCase>();
        services.AddTransient<IStackingService, StackingService>();
        // A singleton fits here because the message class keeps no fields and reads each resource
        // string at the moment a property or method is called.
        services.AddSingleton<IImportMessages, LocalizedImportMessages>();
        services.AddTransient<IGetProjectInfoUseCase, GetProjectInfoUseCase>();
        services.AddTransient<IReadControllerSettingsUseCase, ReadControllerSettingsUseCase>();
        services.AddTransient<IProcessingOptionsProvider, ProcessingOptionsProvider>();
        services.RegisterSettings<LagCorrectionSettings>();
        services.RegisterSettings<ProfileCoordinateSettings>();
        services.RegisterSettings<ImportSettings>();
        // These factories hand out the reader registered for the concrete settings class, so code
        // asking for the interface-typed reader gets that same reader. The concrete reader is
        // looked up on first request and then cached as a singleton.
        services.AddSingleton<ISettingReader<ILagCorrectionSettings>>(sp => sp.GetRequiredService<ISettingReader<LagCorrectionSettings>>());
        services.AddSingleton<ISettingReader<IProfileCoordinateSettings>>(sp => sp.GetRequiredService<ISettingReader<ProfileCoordinateSettings>>());
        services.AddSingleton<ISettingReader<IImportSettings>>(sp => sp.GetRequiredService<ISettingReader<ImportSettings>>());
        services.AddTransient<ILagCorrectionUseCase, LagCorrectionUseCase>();
        services.AddTransient<IImportLineFileUseCase, ImportLineFileUseCase>();
        services.AddTransient<IParseLineFileContract, LineFileParseProvider>();
        services.AddTransient<IImportStbUseCase, ImportStbUseCase>();
        services.AddTransient<ICalculateProfileCoordinatesUseCase, CalculateProfileCoordinatesUseCase>();
        services.AddTransient<IStationCoordinateWriter, StationCoordinateWriter>();
        services.AddTransient<IRecalculateStationProfileCoordinatesUseCase, RecalculateStationProfileCoordinatesUseCase>();
        services.AddTransient<IReadStationFileUseCase, ReadStationFileUseCase>();
        services.AddTransient<IAnalyzeStemLineSeparationUseCase, AnalyzeStemLineSeparationUseCase>();
        // Registered only by its class, so consumers must request FileSearchUseCase itself rather
        // than an interface.
        services.AddTransient<FileSearchUseCase>();
        services.AddTransient<IPermissionService, PermissionService>();
        services.AddTransient<IGetProjectLinesUseCase, GetProjectLinesUseCase>();
        //DIALOGS
        services.RegisterDialog<DataImportDialogView, ImportDialogInfo>(true);
        services.AddTransient<IImportDialogContract, ImportDialogContractService>();
        services.AddTransient<DataImportDialogViewModel>();
    }
}
