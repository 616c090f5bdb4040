/*
 * Wraps one dashboard template item as an entry in a template menu, copying its id, name and
 * favourite flag from the model when constructed. The caller supplies the save commands. The
 * delete, edit and favourite commands are built here and change only this object's state or the
 * model. Name edits stay local until EditComplete writes them back to the model. Deletion only
 * sets IsDeleted and does not remove anything itself. Each command handler logs and swallows any
 * exception.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates
{
    public partial class DashboardTemplateSelectorItemViewModel : ViewModelBase
    {
        private readonly DashboardTemplateViewModelItem _model;

        /// <summary>
        /// Header and footer flags default to false, which gives an ordinary entry. Setting either
        /// flag blocks deletion, and the footer flag also hides the menu button.
        /// </summary>
        public DashboardTemplateSelectorItemViewModel(DashboardTemplateViewModelItem model, ICommand saveTemplateCommand, ICommand saveAsTemplateCommand, int menuSectionIndex, bool isHeaderTemplateInfo = false, bool isFooterTemplateInfo = false)
        {
            _model = model;
            Id = _model.Id;
            Name = _model.Name;
            IsFavourite= _model.IsFavourite;
            IsHeaderTemplateInfo = isHeaderTemplateInfo;
            IsFooterTemplateInfo = isFooterTemplateInfo;
            MenuSectionIndex = menuSectionIndex;
            SaveTemplateCommand = saveTemplateCommand;
            SaveAsTemplateCommand = saveAsTemplateCommand;
            DeleteCommand = ReactiveCommand.Create(Delete);
            EditBeginCommand = ReactiveCommand.Create(EditBegin);
            EditCompleteCommand = ReactiveCommand.Create(EditComplete);
            SetFavouriteCommand = ReactiveCommand.Create(SetFavourite);
        }

        [ObservableProperty]
        public partial string Name { get; set; }

        [ObservableProperty]
        public partial bool IsFavourite { get; set; }

        /// <summary>
        /// Changing the selection also raises a change notification for CanDelete, because the
        /// selected entry can never be deleted.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanDelete))]
        public partial bool IsSelected { get; set; }

        [ObservableProperty]
        public partial bool IsLayoutDiverged { get; set; }

        public Guid Id { get; }

        public DashboardTemplateViewModelItem Model => _model;

        public bool IsHeaderTemplateInfo { get; }

        public bool IsFooterTemplateInfo { get; }

        public int MenuSectionIndex { get; }

        [IgnoreDataMember]
        [ObservableProperty]
        public partial bool IsPinningEnabled { get; set; } = true;

        public bool IsBuiltIn { get; init; } // Built-in templates cannot be deleted.

        [ObservableProperty]
        public partial bool IsInEditMode { get; set; }

        [ObservableProperty]
        public partial bool IsDeleted { get; private set; }

        /// <summary>
        /// Example: an unselected, non-built-in ordinary entry gives true, and selecting it turns
        /// CanDelete to false.
        /// </summary>
        public bool CanDelete => !IsSelected && !IsHeaderTemplateInfo && !IsBuiltIn && !IsFooterTemplateInfo;

        public bool ShowMenuButton => !IsFooterTemplateInfo && !IsBuiltIn;

        public ICommand SaveTemplateCommand { get; init; }

        public ICommand SaveAsTemplateCommand { get; init; }

        public ICommand EditCompleteCommand { get; }

        public ICommand EditBeginCommand { get; }

        public ICommand DeleteCommand { get; }

        public ICommand SetFavouriteCommand { get; init; }

        private void EditBegin()
        {
            try
            {
                IsInEditMode = true;
            }
            catch (Exception ex)
            {
                // When Logger is null, the error is dropped without being recorded.
                Logger?.LogError(ex.ToString());
            }
        }

        private void EditComplete()
        {
            try
            {
                // The edited Name reaches the model only here, so until this runs the model keeps
                // its previous name.
                _model.Name = Name;
                IsInEditMode = false;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex.ToString());
            }
        }

        private void Delete()
        {
            try
            {
                // The check is repeated here because DeleteCommand is created without a
                // can-execute condition, so it can still be invoked for protected entries.
                if (!CanDelete)
                    return;

                IsDeleted = true;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex.ToString());
            }
        }

        private void SetFavourite()
        {
            try
            {
                // The flag is set on both this view model and the model, and nothing in this class
                // ever clears it.
                IsFavourite = true;
                _model.IsFavourite = true;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex.ToString());
            }
        }
    }
}
