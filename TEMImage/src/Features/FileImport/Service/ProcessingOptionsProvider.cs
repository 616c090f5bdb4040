/*
 * Turns the stacking feature's distance threshold and its setting metadata into an Option<double>.
 * The contract returns the value together with the attribute that describes it.
 */
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Contracts.DataStacking;

namespace TEMImage.Features.FileImport.Service;
public class ProcessingOptionsProvider : IProcessingOptionsProvider
{
    private readonly IDataStackingSettingsContract _dataStackingSettingsContract;

    public ProcessingOptionsProvider(IDataStackingSettingsContract dataStackingSettingsContract)
    {
        _dataStackingSettingsContract = dataStackingSettingsContract;
    }

    public Option<double> GetDistanceThreshold()
    {
        var (distanceThreshold, settingAttribute) = _dataStackingSettingsContract.GetDistanceThreshold();

        // Minimum and maximum are copied straight from the attribute. A missing display name falls
        // back to "Sounding distance".
        return new Option<double>()
        {
            Value = distanceThreshold,
            Description = settingAttribute.Description,
            Name = settingAttribute.DisplayName ?? "Sounding distance",
            MinValue = settingAttribute.Minimum,
            MaxValue = settingAttribute.Maximum
        };
    }
}
