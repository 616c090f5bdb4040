/*
 * Holds observable tree nodes for projects, lines and models. Each node has a display name that
 * raises change notifications and its own collection of child nodes. Each of the three sealed
 * subclasses builds its display name from its constructor data and keeps that data as read-only
 * properties.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TEMImage.Features.Projects.Presentation.ViewModels
{
    public class ModelTreeNodeViewModel : ObservableObject
    {
        private string _displayName;

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public ObservableCollection<ModelTreeNodeViewModel> Children { get; } = new();

        /// <summary>
        /// Protected, so nodes only come from subclasses, each passing the display name it built.
        /// </summary>
        protected ModelTreeNodeViewModel(string displayName)
        {
            _displayName = displayName;
        }
    }

    public sealed class ModelTreeProjectNodeViewModel : ModelTreeNodeViewModel
    {
        public int ProjectId { get; }

        public ModelTreeProjectNodeViewModel(int projectId, string projectName)
            : base(projectName)
        {
            ProjectId = projectId;
        }
    }

    public sealed class ModelTreeLineNodeViewModel : ModelTreeNodeViewModel
    {
        public int LineNumber { get; }

        public ModelTreeLineNodeViewModel(int lineNumber)
            : base($"Line {lineNumber}")
        {
            LineNumber = lineNumber;
        }
    }

    public sealed class ModelTreeModelNodeViewModel : ModelTreeNodeViewModel
    {
        public DateTime Time { get; }
        public double DataFit { get; }
        public int LineNumber { get; }

        public ModelTreeModelNodeViewModel(DateTime time, double dataFit, int lineNumber)
            : base($"{time:yyyy-MM-dd HH:mm:ss}  (fit {dataFit:0.###})")
        {
            Time = time;
            DataFit = dataFit;
            LineNumber = lineNumber;
        }
    }
}
