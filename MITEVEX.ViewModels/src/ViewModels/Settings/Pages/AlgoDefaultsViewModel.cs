using System.Collections.ObjectModel;
using System.Windows.Input;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.Core.ViewModels.Popups;

/// <summary>
/// The Algo Defaults page: AdaptiveChase levels and clip sizes per aggression, LimitChase and WickCatcher clip sizes, and the close-position templates. The values live on the settings dialog's SettingsViewModel, which saves them;
/// this page reads and writes them there under the names its view binds.
/// </summary>
public sealed class AlgoDefaultsViewModel : SettingsPageViewModel
{
    public AlgoDefaultsViewModel(SettingsViewModel settings)
        : base(settings, [("AdaptiveChasePassiveOrderbookLevel", "AdaptiveChaseDefaultsOrderbookLevelPassive"), ("AdaptiveChasePassiveMinClipSize", "AdaptiveChaseDefaultsMinClipPassive"), ("AdaptiveChasePassiveMaxClipSize", "AdaptiveChaseDefaultsMaxClipPassive"), ("AdaptiveChaseNeutralOrderbookLevel", "AdaptiveChaseDefaultsOrderbookLevelNeutral"), ("AdaptiveChaseNeutralMinClipSize", "AdaptiveChaseDefaultsMinClipNeutral"), ("AdaptiveChaseNeutralMaxClipSize", "AdaptiveChaseDefaultsMaxClipNeutral"), ("AdaptiveChaseAggressiveOrderbookLevel", "AdaptiveChaseDefaultsOrderbookLevelAggressive"), ("AdaptiveChaseAggressiveMinClipSize", "AdaptiveChaseDefaultsMinClipAggressive"), ("AdaptiveChaseAggressiveMaxClipSize", "AdaptiveChaseDefaultsMaxClipAggressive"), ("AdaptiveChaseCustomOrderbookLevel", "AdaptiveChaseDefaultsOrderbookLevelCustom"), ("AdaptiveChaseCustomMinClipSize", "AdaptiveChaseDefaultsMinClipCustom"), ("AdaptiveChaseCustomMaxClipSize", "AdaptiveChaseDefaultsMaxClipCustom"), ("LimitChaseMinClipSize", "LimitChaseMinClip"), ("LimitChaseMaxClipSize", "LimitChaseMaxClip"), ("WickCatcherMinClipSize", "WickCatcherMinClip"), ("WickCatcherMaxClipSize", "WickCatcherMaxClip"), ("ClosePositionsAlgoParams", "Items"), ("SelectedClosePositionsAlgo", "SelectedOption")])
    {
    }

    public decimal AdaptiveChaseDefaultsOrderbookLevelPassive
    {
        get => Settings.AdaptiveChasePassiveOrderbookLevel;
        set => Settings.AdaptiveChasePassiveOrderbookLevel = value;
    }

    public decimal AdaptiveChaseDefaultsMinClipPassive
    {
        get => Settings.AdaptiveChasePassiveMinClipSize;
        set => Settings.AdaptiveChasePassiveMinClipSize = value;
    }

    public decimal AdaptiveChaseDefaultsMaxClipPassive
    {
        get => Settings.AdaptiveChasePassiveMaxClipSize;
        set => Settings.AdaptiveChasePassiveMaxClipSize = value;
    }

    public decimal AdaptiveChaseDefaultsOrderbookLevelNeutral
    {
        get => Settings.AdaptiveChaseNeutralOrderbookLevel;
        set => Settings.AdaptiveChaseNeutralOrderbookLevel = value;
    }

    public decimal AdaptiveChaseDefaultsMinClipNeutral
    {
        get => Settings.AdaptiveChaseNeutralMinClipSize;
        set => Settings.AdaptiveChaseNeutralMinClipSize = value;
    }

    public decimal AdaptiveChaseDefaultsMaxClipNeutral
    {
        get => Settings.AdaptiveChaseNeutralMaxClipSize;
        set => Settings.AdaptiveChaseNeutralMaxClipSize = value;
    }

    public decimal AdaptiveChaseDefaultsOrderbookLevelAggressive
    {
        get => Settings.AdaptiveChaseAggressiveOrderbookLevel;
        set => Settings.AdaptiveChaseAggressiveOrderbookLevel = value;
    }

    public decimal AdaptiveChaseDefaultsMinClipAggressive
    {
        get => Settings.AdaptiveChaseAggressiveMinClipSize;
        set => Settings.AdaptiveChaseAggressiveMinClipSize = value;
    }

    public decimal AdaptiveChaseDefaultsMaxClipAggressive
    {
        get => Settings.AdaptiveChaseAggressiveMaxClipSize;
        set => Settings.AdaptiveChaseAggressiveMaxClipSize = value;
    }

    public decimal AdaptiveChaseDefaultsOrderbookLevelCustom
    {
        get => Settings.AdaptiveChaseCustomOrderbookLevel;
        set => Settings.AdaptiveChaseCustomOrderbookLevel = value;
    }

    public decimal AdaptiveChaseDefaultsMinClipCustom
    {
        get => Settings.AdaptiveChaseCustomMinClipSize;
        set => Settings.AdaptiveChaseCustomMinClipSize = value;
    }

    public decimal AdaptiveChaseDefaultsMaxClipCustom
    {
        get => Settings.AdaptiveChaseCustomMaxClipSize;
        set => Settings.AdaptiveChaseCustomMaxClipSize = value;
    }

    public decimal LimitChaseMinClip
    {
        get => Settings.LimitChaseMinClipSize;
        set => Settings.LimitChaseMinClipSize = value;
    }

    public decimal LimitChaseMaxClip
    {
        get => Settings.LimitChaseMaxClipSize;
        set => Settings.LimitChaseMaxClipSize = value;
    }

    public decimal WickCatcherMinClip
    {
        get => Settings.WickCatcherMinClipSize;
        set => Settings.WickCatcherMinClipSize = value;
    }

    public decimal WickCatcherMaxClip
    {
        get => Settings.WickCatcherMaxClipSize;
        set => Settings.WickCatcherMaxClipSize = value;
    }

    public ObservableCollection<ClosePositionWithAlgoTemplateViewModel> Items => Settings.ClosePositionsAlgoParams;

    public ClosePositionWithAlgoTemplateViewModel? SelectedOption
    {
        get => Settings.SelectedClosePositionsAlgo;
        set => Settings.SelectedClosePositionsAlgo = value;
    }

    public ICommand AdaptiveChaseDefaultsResetCommand => Settings.ResetAdaptiveChaseCommand;

    public ICommand LimitChaseDefaultsResetCommand => Settings.ResetLimitChaseAndWickCatcherCommand;

    public ICommand AlgoDefaultsAddCommand => Settings.AddClosePositionAlgoCommand;

    public ICommand AlgoDefaultsEditCommand => Settings.EditClosePositionAlgoCommand;

    public ICommand AlgoDefaultsDeleteCommand => Settings.DeleteClosePositionAlgoCommand;

    public ICommand AlgoDefaultsUpCommand => Settings.MoveClosePositionAlgoUpCommand;

    public ICommand AlgoDefaultsDownCommand => Settings.MoveClosePositionAlgoDownCommand;
}
