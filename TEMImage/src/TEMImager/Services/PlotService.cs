namespace TEMImager.Services;

/// <summary>
/// Event args for plot updates
/// </summary>
public class PlotUpdatedEventArgs : EventArgs
{
    public string PlotType { get; }
    public int LineNumber { get; }

    /// <summary>
    /// Values are fixed here and never change afterwards. Neither PlotType nor LineNumber is
    /// checked, so handlers receive whatever the caller passed.
    /// </summary>
    public PlotUpdatedEventArgs(string plotType, int lineNumber)
    {
        PlotType = plotType;
        LineNumber = lineNumber;
    }
}

/// <summary>
/// Event args for model-related plot updates
/// </summary>
public class ModelPlotEventArgs : EventArgs
{
    public int LineNumber { get; }
    public int InversionIndex { get; }
    public bool UseInterpolation { get; }

    /// <summary>
    /// InversionIndex is not range-checked, so handlers must bound it themselves.
    /// </summary>
    public ModelPlotEventArgs(int lineNumber, int inversionIndex, bool useInterpolation)
    {
        LineNumber = lineNumber;
        InversionIndex = inversionIndex;
        UseInterpolation = useInterpolation;
    }
}

/// <summary>
/// Event args for data-related plot updates
/// </summary>
public class DataPlotEventArgs : EventArgs
{
    public int DataPointCount { get; }
    public bool ShowRho { get; }

    /// <summary>
    /// DataPointCount is passed through unchecked and may be zero or negative.
    /// </summary>
    public DataPlotEventArgs(int dataPointCount, bool showRho)
    {
        DataPointCount = dataPointCount;
        ShowRho = showRho;
    }
}
