/*
 * Supplies export code with the model unit currently selected in settings, calling
 * CurrentModelUnit on each DisplayUnit access so later setting changes are seen.
 */
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Export.Service;

public sealed class ModelDisplayUnitAdapter : IModelDisplayUnit
{
    private readonly ISettingReader<ModelUnitSettings> _settings;

    public ModelDisplayUnitAdapter(ISettingReader<ModelUnitSettings> settings)
    {
        _settings = settings;
    }

    public ModelUnit DisplayUnit => _settings.CurrentModelUnit();
}
