/*
 * Keeps a group of chart elements in step with one legend entry's visibility. The list it is given
 * is kept by reference and changed in place, and it also tracks which element comes first. The
 * toggle command flips IsVisible on the main thread scheduler, pushes the new value to every
 * element, and then asks the subclass to restyle itself through ThemeLegendItem.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore.Kernel;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public abstract partial class ChartLegendItemViewModel : ViewModelBase
{
    /// <summary>
    /// This is the caller's list, stored without copying, so adds and removes here also show up in
    /// the caller's list.
    /// </summary>
    protected readonly List<IChartElement> ChartItemCollection;
    protected Guid ChartInstanceId;
    /// <summary>
    /// It is set when an element is added to an empty list, and it moves to the next remaining
    /// element (or null) when the current first one is removed.
    /// </summary>
    protected IChartElement? FirstItemInCollection;
    protected bool IsDarkTheme;
    /// <summary>
    /// This color stays in place until a subclass assigns one.
    /// </summary>
    [ObservableProperty] public partial ColorAsset Color { get; protected set; } = new() { A = 0, R = 255, G = 255, B = 255 };
    [ObservableProperty] private bool _isVisible = true;

    protected ChartLegendItemViewModel(List<IChartElement> chartItemCollection, string name, bool isDarkTheme, Guid chartInstanceId)
    {
        ChartItemCollection = chartItemCollection;
        IsDarkTheme = isDarkTheme;
        FirstItemInCollection = chartItemCollection.Count > 0 ? chartItemCollection.First() : null;
        ToggleSeriesVisibilityCommand = ReactiveCommand.CreateFromTask(ToggleSeriesVisibility);
        Name = name;
        ChartInstanceId = chartInstanceId;
    }

    public string Name { get; }


    public ICommand ToggleSeriesVisibilityCommand { get; set; }

    /// <summary>
    /// An element already in the list is not added again, but it still takes on the legend's
    /// current visibility.
    /// </summary>
    public void AddChartItemToLegendCollection(IChartElement seriesToAdd)
    {
        if (ChartItemCollection.Count == 0)
        {
            FirstItemInCollection = seriesToAdd;
        }

        if (!ChartItemCollection.Contains(seriesToAdd))
        {
            ChartItemCollection.Add(seriesToAdd);
        }

        seriesToAdd.IsVisible = IsVisible;
    }

    /// <summary>
    /// Elements that are not in the list are ignored and leave FirstItemInCollection unchanged.
    /// </summary>
    public void RemoveChartItemFromLegendCollection(IChartElement chartItem)
    {
        if (!ChartItemCollection.Remove(chartItem))
        {
            return;
        }

        if (ReferenceEquals(FirstItemInCollection, chartItem))
        {
            FirstItemInCollection = ChartItemCollection.FirstOrDefault();
        }
    }

    public void ClearChartItemsFromLegendCollection()
    {
        ChartItemCollection.Clear();
        FirstItemInCollection = null;
    }

    /// <summary>
    /// The work is only scheduled, and the returned task is already complete, so the command
    /// finishes before the flip happens. Exceptions are logged and not rethrown.
    /// </summary>
    private Task ToggleSeriesVisibility()
    {
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            try
            {
                IsVisible = !IsVisible;
                foreach (var x in ChartItemCollection)
                {
                    x.IsVisible = IsVisible;
                }

                // Restyling runs after the flip so the subclass sees the new IsVisible value.
                ThemeLegendItem(IsDarkTheme);
            }
            catch(Exception ex)
            {
                Logger?.LogError(ex.ToString());
            }
        });
        return Task.CompletedTask;
    }

    public abstract void ThemeLegendItem(bool isDarkTheme);
}
