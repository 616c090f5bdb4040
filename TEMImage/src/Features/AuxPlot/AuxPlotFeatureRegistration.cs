using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.AuxPlot.Data.Repositories;
using TEMImage.Features.AuxPlot.Domain.Interfaces;
using TEMImage.Features.AuxPlot.Domain.UseCases.Implementations;
using TEMImage.Features.AuxPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.AuxPlot.Presentation.ViewModels;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.AuxPlot
{
    public class AuxPlotFeatureRegistration : IFeatureRegistration
    {
        // Each plot needs its own view model because it has no idea which plot it is
        // so in the settings the id is referenced.
        public void RegisterFeature(IServiceCollection services)
        {
            // Transient so every plot gets a separate view model; the plot's identity lives in its
            // settings, not in the instance.
            services.AddTransient<AuxiliaryPlotViewModel>();

            // One repository instance is shared by all plot view models.
            services.AddSingleton<IAuxPlotRepository, AuxPlotRepository>();

            services.AddTransient<IGetAuxiliaryMetricsUseCase, GetAuxiliaryMetricsUseCase>();
        }
    }
}
