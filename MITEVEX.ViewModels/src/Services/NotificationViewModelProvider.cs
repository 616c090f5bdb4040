/*
 * Keeps a keyed collection of view models in step with engine delta notifications, and can measure
 * how often those notifications arrive. Each notification is applied in one batch edit: models
 * that pass the filter are added or updated, models that fail it are removed, and deleted models
 * are removed. Turning IncludeProcessStats on resets the counter and starts a clock, which
 * SecondsRecording and GetUpdatesPerSecond read.
 */
using DynamicData;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.Services;

public abstract class NotificationViewModelProvider<TViewModel, TModel, TDeltaNotification> 
    : ViewModelProvider<TViewModel, TModel, int>, INotificationViewModelProvider
         where TViewModel : class
         where TModel : IHasUniqueIdentifier
         where TDeltaNotification : SWNotification<TModel>
{
    /// <summary>
    /// The key selector is fixed to the model's UniqueId, so derived providers supply only the
    /// view-model factory and the optional in-place updater.
    /// </summary>
    protected NotificationViewModelProvider(Func<TModel, TViewModel> selector, Action<TViewModel, TModel>? updater = null)
        : base(model => model.UniqueId, selector, updater)
    {
    }

    public abstract string Name { get; }

    public bool IncludeProcessStats
    {
        get => _includeProcessStats;
        set
        {
            // Only a real change resets the counter, so setting the same value twice keeps the
            // running rate.
            if (value != _includeProcessStats)
            {
                _includeProcessStats = value;
                Updates = 0;

                // Set a value if a boolean is switched from off to on.
                if (value)
                {
                    _dateWhenProcessStatsStarted = DateTime.UtcNow;
                }
                else
                {
                    _dateWhenProcessStatsStarted = null;
                }
            }
        }
    }

    public float Updates { get; private set; }

    public int? SecondsRecording
    {
        get
        {
            if (_dateWhenProcessStatsStarted == null)
            {
                return null;
            }

            // Whole seconds, truncated by the cast: 2.9 seconds elapsed reads as 2.
            return (int)(DateTime.UtcNow - _dateWhenProcessStatsStarted.Value).TotalSeconds;
        }
    }

    public float GetUpdatesPerSecond()
    {
        float result;
        if (IncludeProcessStats == false || _dateWhenProcessStatsStarted == null)
        {
            // -1 marks that nothing is being recorded, because a real rate is never negative.
            result = -1;
        }
        else
        {
            var numSeconds = (float)(DateTime.UtcNow - _dateWhenProcessStatsStarted.Value).TotalSeconds;
            // Example: 30 notifications over 12 seconds gives 2.5.
            result = Updates / numSeconds;
        }

        return result;
    }

    /// <summary>
    /// The notification is counted first, and only while recording, then applied. The add/update
    /// step and the removal of failing models both read the same AddedOrUpdated list, so each
    /// incoming model ends up present or absent according to the filter. Deleted models are removed
    /// last.
    /// </summary>
    protected void ProcessDeltaNotification(TDeltaNotification deltaNotification)
    {
        if (IncludeProcessStats)
        {
            Updates++;
        }

        // Now add the models that are being tracked in this NotificationViewModelProvider class.
        BatchEdit(cache =>
                  {
                      // Add or Update data:
                      cache.AddOrUpdate(deltaNotification.AddedOrUpdated.Where(_filter));

                      // Remove data that doesn't pass the filter:
                      cache.Remove(deltaNotification.AddedOrUpdated.Where(x => _filter(x) == false));

                      // Remove models that are removed from the engine:
                      cache.Remove(deltaNotification.Deleted);
                  });
    }

    private bool _includeProcessStats;
    private DateTime? _dateWhenProcessStatsStarted;
    /// <summary>
    /// Accepts every model by default.
    /// </summary>
    private Func<TModel, bool> _filter = _ => true;
}
