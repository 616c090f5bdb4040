using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Trading;

/// <summary>
/// Pairs a trade-parameters view-model with a precomputed header label.
/// </summary>
public class TradeParameterHeaderViewModel : ViewModelBase
{
    /// <summary>
    /// Creates a new wrapper around the supplied trade-parameters view-model.
    /// </summary>
    /// <param name="tradeParameters">
    /// The trade-parameters bucket. The header label is computed from it when the wrapper is created.
    /// </param>
    public TradeParameterHeaderViewModel(TradeParametersViewModelBase tradeParameters)
    {
        // Header is a snapshot taken once here. It does not follow later changes to whatever
        // GetFriendlyName reads.
        Header = tradeParameters.GetFriendlyName();
        TradeParameters = tradeParameters;
    }

    /// <summary>
    /// Gets the header used when rendering the trade-parameters group.
    /// </summary>
    public string Header { get; }

    /// <summary>
    /// Gets the trade-parameters item represented by this header.
    /// </summary>
    public TradeParametersViewModelBase TradeParameters { get; }
}
