/*
 * Edits one close-position algo template. The user picks one of two algos, and each change
 * replaces ClosePositionWithAlgo with a fresh settings view model for that algo and resets the
 * name to "New <algo>". Text mirrors AlgoTemplateName and raises its own change notification when
 * the name changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Settings
{
    public partial class ClosePositionWithAlgoTemplateViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Keeps only AdaptiveChase and SmartTWAP, in enum declaration order.
        /// </summary>
        [ObservableProperty] private List<ExecutionAlgoName> _executionAlgoOptions = Enum.GetValues(typeof(ExecutionAlgoName)).Cast<ExecutionAlgoName>().Where(e => e == ExecutionAlgoName.AdaptiveChase || e == ExecutionAlgoName.SmartTWAP).ToList();
        [ObservableProperty] private ExecutionAlgoName _selectedExecutionAlgoName = ExecutionAlgoName.AdaptiveChase;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Text))]
        private string _algoTemplateName = "New AdaptiveChase";
        [ObservableProperty] private ClosePositionWithAlgoViewModelBase? _closePositionWithAlgo;

        public ClosePositionWithAlgoTemplateViewModel()
        {
            // Running SetSelected here means ClosePositionWithAlgo already holds AdaptiveChase
            // settings before any selection is made.
            SetSelected();
        }

        partial void OnSelectedExecutionAlgoNameChanged(ExecutionAlgoName value)
        {
            // The generated setter calls this only when the value actually changes, so picking the
            // same algo again keeps its settings and name.
            SetSelected();
        }

        /// <summary>
        /// Switching algos discards the previous settings object and any name the user typed.
        /// </summary>
        private void SetSelected()
        {
            if (SelectedExecutionAlgoName == ExecutionAlgoName.SmartTWAP)
            {
                ClosePositionWithAlgo = new ClosePositionWithSmartTWAPViewModel();
                AlgoTemplateName = "New SmartTWAP";
            }
            else if (SelectedExecutionAlgoName == ExecutionAlgoName.AdaptiveChase)
            {
                ClosePositionWithAlgo = new ClosePositionWithAdaptiveChaseViewModel();
                AlgoTemplateName = "New AdaptiveChase";
            }
            else
            {
                // No listed option reaches this branch; it only covers other enum values set from
                // code.
                ClosePositionWithAlgo = null;
                AlgoTemplateName = "Unknown";
            }
        }

        /// <summary>
        /// What the template list shows for this template.
        /// </summary>
        public string Text => AlgoTemplateName;

        public void Dispose()
        {
        }
    }
}
