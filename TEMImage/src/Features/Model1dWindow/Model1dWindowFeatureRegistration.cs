using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.Model1dWindow.Presentation.ViewModels;
using TEMImage.Features.Model1dWindow.Presentation.Windows;
using TEMImage.Features.Model1dWindow.Service;
using TEMImage.Shared.Contracts.Model1dWindow;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.Model1dWindow;

public sealed class Model1dWindowFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.AddTransient<Model1dWindowViewModel>();

        // Registered as a singleton so a second open request can reuse the window that is already
        // showing instead of opening another copy.
        services.RegisterDialog<Presentation.Windows.Model1dWindow, Model1dWindowDialogInfo>(
            singleton: true);

        // Singleton so there is one workspace subscription for the app's lifetime.
        services.AddSingleton<IModel1dWindowContract, Model1dWindowDialogService>();
    }
}
