using Avalonia.Controls;

namespace TEMImage.Shared.UI.Views.ProcessingSection;

/// <summary>
/// Owns the remembered model/data split of one plot grid. The model row may
/// only go <c>Auto</c> while the data row's height is <c>Star</c>; if the data
/// row later becomes <c>Auto</c>, the row star weights mean nothing and a
/// remembered <c>Star(0)</c> would pin the model row to zero height.
/// </summary>
internal sealed class ModelPlotRowSizer
{
    /// <summary>
    /// Below a 5% share the remembered split is treated as collapsed and replaced by the default
    /// ratio when restoring.
    /// </summary>
    private const double MinimumRestoredModelShare = 0.05;

    private readonly RowDefinition _modelRow;
    private readonly RowDefinition _dataRow;
    private readonly double _defaultModelToDataRatio;
    private GridLength _restoredModelHeight;

    public ModelPlotRowSizer(RowDefinition modelRow, RowDefinition dataRow)
    {
        _modelRow = modelRow;
        _dataRow = dataRow;
        _restoredModelHeight = modelRow.Height;
        // Fixed at construction from the initial star weights; e.g. 1* over 2* gives 0.5. A zero
        // data height makes this infinite or NaN.
        _defaultModelToDataRatio = modelRow.Height.Value / dataRow.Height.Value;
    }

    public void SetModelVisible(bool visible)
    {
        if (visible)
        {
            _modelRow.Height = _restoredModelHeight;
            return;
        }

        // Only a star/star split is meaningful to remember; otherwise the last remembered height
        // is kept.
        if (_modelRow.Height.IsStar && _dataRow.Height.IsStar)
        {
            _restoredModelHeight = RestoredModelHeight();
        }
        _modelRow.Height = GridLength.Auto;
    }

    private GridLength RestoredModelHeight()
    {
        double modelRowHeight = _modelRow.Height.Value;
        double dataRowHeight = _dataRow.Height.Value;
        double totalStarHeight = modelRowHeight + dataRowHeight;
        // A zero total means no shares can be computed, so the current height is kept unchanged.
        if (totalStarHeight <= 0
            || modelRowHeight / totalStarHeight >= MinimumRestoredModelShare)
        {
            return _modelRow.Height;
        }
        // e.g. model 0.01*, data 1*, ratio 0.5: share about 1% is under 5%, so the model row
        // restores as 0.5*.
        return new GridLength(
            dataRowHeight * _defaultModelToDataRatio, GridUnitType.Star);
    }
}
