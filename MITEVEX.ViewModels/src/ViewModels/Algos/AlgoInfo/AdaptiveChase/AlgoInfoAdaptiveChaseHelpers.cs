/*
 * Turns the distance stored for each aggression level into an amount in quote currency, and holds
 * text for a feedback message. Whenever Strategy changes, the subscription looks up that level's
 * value in the supplied dictionary. It then sets ValueInQuoteCurrency to Price times that value
 * divided by 10,000. Setting Price alone does not recompute the amount.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Models.Enums;

namespace MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase;

public partial class AdaptiveChaseExplanationDistanceHelper : ObservableObject, IDisposable
{
	private IDisposable _disposable;

	[ObservableProperty]
	public partial decimal? ValueInQuoteCurrency { get; set; }

	private decimal? _strategyValue { get; set; }
	public decimal Price { get; set; }
	[ObservableProperty]
	public partial AggressionLevel Strategy { get; set; } = AggressionLevel.FairlyCalculated;

	private Dictionary<AggressionLevel, decimal> _strategyValues { get; set; } = new();

	public AdaptiveChaseExplanationDistanceHelper(decimal price, Dictionary<AggressionLevel, decimal> strategyValues)
	{
		_strategyValues = strategyValues;
		Price = price;
		// WhenAnyValue emits the current Strategy right away, so the amount is set during
		// construction. The lookup runs before the calculation so that the calculation sees the
		// new level's value.
		_disposable = this.WhenAnyValue(x => x.Strategy)
			.Do(x => SetDefaultValueForStrategy(x))
			.Do(x => SetValueInQuoteCurrency())
			.Subscribe();
	}

	private void SetValueInQuoteCurrency()
	{
		var feeInBasisPoints = 10_000;
		// This stays null until a level is found in the dictionary, and the amount then reads
		// zero.
		if (_strategyValue is null)
		{
			ValueInQuoteCurrency = 0;
			return;
		}
		// For example, a Price of 50,000 with a value of 5 gives 50,000 × 5 / 10,000 = 25.
		ValueInQuoteCurrency = Price * _strategyValue / feeInBasisPoints;
	}

	private void SetDefaultValueForStrategy(AggressionLevel x)
	{
		// If the level is missing from the dictionary, the previous value is kept unchanged.
		if (_strategyValues.TryGetValue(x, out var value))
		{
			_strategyValue = value;
		}
	}

	public void Dispose()
	{
		_disposable.Dispose();
	}
}

public partial class AlgoInfoAdaptiveChaseFeedback : ObservableObject
{
	[ObservableProperty]
	public partial string Title { get; set; } = string.Empty;
	[ObservableProperty]
	public partial string FeedbackText { get; set; } = string.Empty;
}
