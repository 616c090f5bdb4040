/*
 * Holds AdaptiveChase close settings: three aggression levels for chase, minimum size and maximum
 * size, each chosen from one shared list of options.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.Enums;
using System.Collections.Generic;

namespace MITEVEX.ViewModels.ViewModels.Settings
{
    public partial class ClosePositionWithAdaptiveChaseViewModel : ClosePositionWithAlgoViewModelBase
    {
        /// <summary>
        /// The options list is built once per instance, and the three selections below start at the
        /// enum default.
        /// </summary>
        [ObservableProperty] private List<AggressionLevel> _aggressionLevelOptions = AggressionLevelExtensions.GetNonOverideValues();
        [ObservableProperty] private AggressionLevel _selectedChaseAggressionLevel;
        [ObservableProperty] private AggressionLevel _selectedMinSizeAggressionLevel;
        [ObservableProperty] private AggressionLevel _selectedMaxSizeAggressionLevel;
    }
}
