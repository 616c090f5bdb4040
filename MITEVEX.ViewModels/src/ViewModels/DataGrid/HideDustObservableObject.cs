/*
 * Keeps a HideDust flag in two-way sync with the engine settings and uses it to filter out items
 * whose measured amount is too small. The constructor loads the current settings first, then
 * pushes later changes of HideDust back into the settings. It also listens for settings updates,
 * which refresh the flag and the limit and fire ReevaluateFilter so consumers can rerun
 * IsAboveDustLevel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.Helpers;

namespace MITEVEX.ViewModels.ViewModels.DataGrid;

public partial class HideDustObservableObject<T> : ObservableObject, IDisposable
{
    private readonly Subject<Unit> _subject = new();
    private readonly Func<T, decimal?> _getDustProperty;

    [ObservableProperty]
    private bool _hideDust;
    private decimal _dustLimit;
    private bool _settingsChangedIsRunning;

    public HideDustObservableObject(Func<T, decimal?> getDustProperty)
    {
        _getDustProperty = getDustProperty;

        OnSettingsChanged(EngineSettingsService.GetEngineSettingsClone());

        this
            .ObservePropertyChanged(source => source.HideDust, notifyOnInitialValue: true)
            .Do(_ =>
                    {
                        // Skips writes caused by OnSettingsChanged itself, so a settings update is
                        // not echoed back into the settings service.
                        if (_settingsChangedIsRunning)
                            return;

                        var settings = EngineSettingsService.GetEngineSettingsClone();

                        if (settings.HideDust != HideDust)
                        {
                            settings.HideDust = HideDust;
                            EngineSettingsService.UpdateTo(settings);
                        }
                    }
            )
        .Subscribe();


        EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.AfterUpdated, OnSettingsChanged);
    }

    private Task OnSettingsChanged(EngineSettingsDTO settings)
    {
        _settingsChangedIsRunning = true;
        HideDust = settings.HideDust;
        _dustLimit = settings.DustLimit;
        _settingsChangedIsRunning = false;

        // Fires only after both fields are updated, so filters rerun against the new limit.
        _subject.OnNext(Unit.Default);
        return Task.CompletedTask;
    }

    public IObservable<Unit> ReevaluateFilter => _subject;

    /// <summary>
    /// Example with a limit of 0.01: an amount of -0.02 passes, while 0.005 and null are hidden.
    /// With HideDust off, every item passes.
    /// </summary>
    public bool IsAboveDustLevel(T item)
    {
        if (!HideDust)
            return true;

        var value = _getDustProperty(item);
        return value != null && Math.Abs(value.Value) > _dustLimit;
    }

    public void Dispose()
    {
        EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.BeforeUpdate, OnSettingsChanged);
    }
}
