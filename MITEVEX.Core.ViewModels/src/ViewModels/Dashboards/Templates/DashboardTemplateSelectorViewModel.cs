/*
 * Builds a sorted, live list of dashboard template entries for a selector flyout and handles what
 * the user does with that list. The list merges four sources: a default item, any built-in items,
 * the template manager's templates for this dashboard type, and a fixed "save as" action item. It
 * is ordered by section index 0 to 3 and exposed as Templates. Subscriptions created in
 * SetupTemplateSelector do three things: they copy manager changes into the entries, persist
 * edits, and keep a single pinned favourite. Choices arrive through SpecificItemCommand. Before
 * switching away from a diverged layout, the code asks about unsaved changes through the overlay
 * service, then publishes the result on TemplateSelected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using static MITEVEX.Core.Utilities.Extensions;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using System.Windows.Input;
using Microsoft.Extensions.Logging;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;

public sealed partial class DashboardTemplateSelectorViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Quotes the save-as entry's name, so the dialog text always matches the label shown for that
    /// entry.
    /// </summary>
    private static readonly string _discardChangesMessage = $"You have unsaved changes to your layout. To keep them, click Cancel, then select “{_saveAsTemplateName}” from the template selector.{Environment.NewLine}{Environment.NewLine}Discard your changes and continue?";
    private IDisposable? _templateInfosSubscription;
    private IDisposable? _templateInfoUpdatesSubscription;
    private IDisposable? _templateSelectorItemsSubscription;
    private IDisposable? _defaultTemplateSelectorItemSubscription;
    /// <summary>
    /// Receives DefaultTemplate after a reset or after the selected entry is deleted, and receives
    /// the chosen entry after a selection that succeeds outside edit mode.
    /// </summary>
    private readonly Subject<DashboardTemplateSelectorItemViewModel> _templateSelected = new Subject<DashboardTemplateSelectorItemViewModel>();
    private readonly DashboardTemplateManager _templateManager;

    /// <summary>
    /// Returns false when saving fails, and the reset and selection flows then stop before changing
    /// selection.
    /// </summary>
    private readonly Func<Task<bool>> _saveCurrentLayout;
    /// <summary>
    /// Expected to add a manager template with the given id, because CreateNewTemplate looks it up
    /// with First straight afterwards and a missing id throws into its catch.
    /// </summary>
    private readonly Func<Guid, string, Task<bool>> _saveNewLayoutTemplate;
    /// <summary>
    /// May return null, and then ResetLayout and OnTemplateSelected skip every unsaved-changes
    /// prompt.
    /// </summary>
    private readonly Func<IOverlayDialogService?> _tryGetOverlayService;
    private readonly DashboardType _dashboardType;
    /// <summary>
    /// Pinning applies only to Dma dashboards; when it is off, the favourite handlers return early,
    /// and SetTemplateState and CreateNewTemplate write false for IsFavourite.
    /// </summary>
    private readonly bool _isPinningEnabled;

    private const string _saveAsTemplateName = "Save current template as";

    #region Observable Properties

    [ObservableProperty]
    public partial DashboardTemplateSelectorItemViewModel DefaultTemplate { get; private set; }

    [ObservableProperty]
    public partial DashboardTemplateSelectorItemViewModel? SelectedTemplate { get; private set; }

    [ObservableProperty]
    public partial bool ShouldCloseFlyout { get; set; }

    [ObservableProperty]
    public partial bool HasTemplates { get; private set; }

    #endregion

    public ReadOnlyObservableCollection<DashboardTemplateSelectorItemViewModel> Templates { get; private set; }

    public IObservable<DashboardTemplateSelectorItemViewModel> TemplateSelected => _templateSelected;

    public ICommand SpecificItemCommand { get; }

    /// <summary>
    /// Set first in Dispose, because OnItemRemoved was registered to also fire on unsubscribe;
    /// without the flag, disposing would delete every user template from the manager.
    /// </summary>
    private bool _disposing;
    public DashboardTemplateSelectorViewModel(DashboardType dashboardType, DashboardTemplateManager templateManager,
         string defaultTemplateName, Func<IOverlayDialogService?> tryGetOverlayService,
        Func<Task<bool>> saveCurrentLayout, Func<Guid, string, Task<bool>> saveNewLayoutTemplate,
        bool showDefaultTemplate = true, IEnumerable<(string name, Guid id)> builtInTemplates = null)
    {
        _dashboardType = dashboardType;
        _templateManager = templateManager;
        _tryGetOverlayService = tryGetOverlayService;
        _saveCurrentLayout = saveCurrentLayout;
        _saveNewLayoutTemplate = saveNewLayoutTemplate;
        _isPinningEnabled = dashboardType == DashboardType.Dma;
        // Created before SetupTemplateSelector runs, so entries built there can already route
        // through it.
        SpecificItemCommand = ReactiveCommand.CreateFromTask<DashboardTemplateSelectorItemViewModel>
        (async (templateInfoViewModel) =>
        {
            await CheckAndRunCorrectCommand(templateInfoViewModel);
        });
        DefaultTemplate = SetupTemplateSelector(defaultTemplateName, showDefaultTemplate, builtInTemplates);
    }

    private DashboardTemplateSelectorItemViewModel SetupTemplateSelector(string defaultTemplateName, bool showDefaultTemplate, IEnumerable<(string name, Guid id)> builtInTemplates)
    {
        // One save command and one new-template command are shared by every entry the selector
        // creates.
        var saveTemplateCommand = ReactiveCommand.CreateFromTask<bool>(_saveCurrentLayout);
        var newTemplateInEditCommand = ReactiveCommand.CreateFromTask<bool>
            (async () => { return await CreateNewTemplate(); });
        var defaultTemplate = new DashboardTemplateSelectorItemViewModel(new DashboardTemplateViewModelItem() { IsFavourite = false, Name = defaultTemplateName, DashboardType = _dashboardType }, saveTemplateCommand, newTemplateInEditCommand, 0, true) { IsPinningEnabled = _isPinningEnabled };
        // Observable.Return plus ToObservableChangeSet yields a one-item change set, which is how
        // fixed entries are merged beside the manager's live list.
        var defaultTemplateSource = Observable.Return(defaultTemplate).ToObservableChangeSet();
        defaultTemplate.IsSelected = true;
        var saveAsNewTemplate = new DashboardTemplateSelectorItemViewModel(new DashboardTemplateViewModelItem() { IsFavourite = false, Name = _saveAsTemplateName, DashboardType = _dashboardType }, saveTemplateCommand, newTemplateInEditCommand, 3, false, true) { IsPinningEnabled = _isPinningEnabled };
        var saveAsNewTemplateSource = Observable.Return(saveAsNewTemplate).ToObservableChangeSet();

        // Consumed twice: once to build selector entries and once to watch the manager's items for
        // name and favourite changes.
        var templateInfos = _templateManager.Templates.ToObservableChangeSet();
        // Only templates of this dashboard type become entries, in section 2; passing true makes
        // OnItemRemoved also run for each remaining entry when the subscription is disposed.
        var omitDefaultSource = templateInfos.Filter(t => t.DashboardType == _dashboardType)
                                             .Transform(t => new DashboardTemplateSelectorItemViewModel(t, saveTemplateCommand, newTemplateInEditCommand, 2, false) { IsPinningEnabled = _isPinningEnabled })
                                             .OnItemRemoved(OnTemplateViewModelRemoved, true);
        // When showDefaultTemplate is false, the default entry is left out of Templates, but it is
        // still returned and used as DefaultTemplate.
        var shownDefaultTemplateSource = showDefaultTemplate ? omitDefaultSource.Merge(defaultTemplateSource) : omitDefaultSource;

        // merge built in templates
        var builtInSource = shownDefaultTemplateSource;
        if (builtInTemplates != null)
        {
            foreach (var builtInItemInfo in builtInTemplates)
            {
                // Built-ins come from the constructor argument rather than the manager, so manager
                // changes never add or remove them; they sit in section 1 and carry IsBuiltIn.
                var builtInTemplate = new DashboardTemplateSelectorItemViewModel(new DashboardTemplateViewModelItem() { Id = builtInItemInfo.id, Name = builtInItemInfo.name, DashboardType = _dashboardType, IsFavourite = false }, saveTemplateCommand, newTemplateInEditCommand, 1, false) { IsBuiltIn = true, IsPinningEnabled = _isPinningEnabled };
                var builtInTemplateSource = Observable.Return(builtInTemplate).ToObservableChangeSet();
                builtInSource = builtInSource.Merge(builtInTemplateSource);
            }
        }

        // merge action templates
        var mergedSource = builtInSource.Merge(saveAsNewTemplateSource);

        // sort templates + subscribe to collection
        _templateInfosSubscription = mergedSource.Sort(SortExpressionComparer<DashboardTemplateSelectorItemViewModel>.Ascending(templateVM => templateVM.MenuSectionIndex))
                                                 .Bind(out var sortedTemplateInfos)
                                                 .Subscribe();
        Templates = sortedTemplateInfos;

        // Convert the collection of template infos to observable items and subscribe to name and favourite changes
        _templateInfoUpdatesSubscription = templateInfos.AutoRefresh(templateItem => templateItem.Name)
                                                         .AutoRefresh(templateItem => templateItem.IsFavourite)
                                                         .Do(changes =>
                                                         {
                                                             // Range changes carry no single item, so Current can
                                                             // be null here; TemplateItemUpdated checks for that.
                                                             foreach (var change in changes.ToList())
                                                             {
                                                                 // Manager items of another dashboard type find no
                                                                 // matching entry, so for them this is a no-op.
                                                                 TemplateItemUpdated(change.Item.Current);
                                                             }
                                                         })
                                                         .Subscribe();


        // WhenAnyPropertyChanged emits the entry whenever any of its properties changes, including
        // selection flags, so the template file is saved on every such change to an entry that is
        // not in edit mode.
        _templateSelectorItemsSubscription = Templates.ToObservableChangeSet()
                                                      .WhenAnyPropertyChanged()
                                                      .Do(template =>
                                                      {
                                                          if (template == null)
                                                              return;
                                                          if (template.IsDeleted)
                                                              OnTemplateViewModelRemoved(template);
                                                          else
                                                          {
                                                              if (!template.IsInEditMode)
                                                                  OnFinishedEditingTemplateName();
                                                              OnIsFavouriteSelectionChanged(template);
                                                          }
                                                      })
                                                      .Subscribe();
        // When the default becomes favourite, OnIsDefaultFavouriteChanged clears the favourite on
        // the other entries.
        _defaultTemplateSelectorItemSubscription = defaultTemplate.WhenAnyValue(template => template.IsFavourite).Subscribe(OnIsDefaultFavouriteChanged);
        return defaultTemplate;
    }

    /// <summary>
    /// Routes header entries to ResetLayout, footer entries to CreateNewTemplate and all other
    /// entries to the selection flow.
    /// </summary>
    private async Task CheckAndRunCorrectCommand(DashboardTemplateSelectorItemViewModel template)
    {
        if (template.IsHeaderTemplateInfo)
            await ResetLayout();
        else if (template.IsFooterTemplateInfo)
            await CreateNewTemplate();
        else
            await OnTemplateSelected(template);
    }

    public void SetTemplateState(Guid? layoutId, bool isLayoutDivergedFromTemplate)
    {
        // Templates includes the default itself when it is shown. For example, with pinning on and
        // no user favourite, the default becomes favourite; when a user template is favourite, the
        // default loses it.
        DefaultTemplate.IsFavourite = _isPinningEnabled && !Templates.Any(template => template.IsFavourite);
        // If no entry matches layoutId, SetSelectedTemplate receives null and falls back to the
        // default entry.
        var template = Templates.FirstOrDefault(template => template.Id == layoutId);
        SetSelectedTemplate(template);
        SetLayoutDivergedFromTemplate(layoutId, isLayoutDivergedFromTemplate);
    }

    /// <summary>
    /// Copies the manager item's name and favourite flag onto the entry with the same Id, and logs
    /// any exception instead of letting it end the subscription.
    /// </summary>
    private void TemplateItemUpdated(DashboardTemplateViewModelItem templateItem)
    {
        try
        {
            // replace existing template
            if (templateItem != null)
            {
                var existingTemplateItem = Templates.FirstOrDefault(template => template.Id == templateItem.Id);
                if (existingTemplateItem != null)
                {
                    existingTemplateItem.Name = templateItem.Name;
                    existingTemplateItem.IsFavourite = templateItem.IsFavourite;
                }
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to update dashboard template.");
        }
    }

    /// <summary>
    /// Returns true once the template exists and is selected for editing, and returns false when
    /// the save delegate fails or an exception is logged.
    /// </summary>
    internal async Task<bool> CreateNewTemplate()
    {
        try
        {
            var saveAsGuid = Guid.NewGuid();
            // Save template to file and insert into ordered collection for display
            if (!await _saveNewLayoutTemplate(saveAsGuid, "New Template")) return false;
            // The manager's item is read back here, which relies on the save delegate having
            // already added it synchronously.
            var newTemplateItem = _templateManager.Templates.First(template => template.Id == saveAsGuid);
            // Setting the favourite on the manager item reaches the entry through the AutoRefresh
            // subscription. The new template becomes favourite only if pinning is on and nothing
            // else is pinned.
            newTemplateItem.IsFavourite = _isPinningEnabled && !Templates.Any(template => template.IsFavourite);
            var newTemplate = Templates.FirstOrDefault(x => x.Id == newTemplateItem.Id);
            if (newTemplate != null)
            {
                // Edit mode is set before selecting. Passing true skips the edit-mode guard in
                // SetSelectedTemplate, and ShouldCloseFlyout ends up false, which keeps the flyout
                // open for naming.
                newTemplate.IsInEditMode = true;
                SetSelectedTemplate(newTemplate, true);
            }

            // Set directly rather than through SetHasTemplates, because a template now exists.
            HasTemplates = true;
            return true;
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to create dashboard template.");
            return false;
        }
    }

    /// <summary>
    /// Returns to the default entry, and logs rather than throws on failure.
    /// </summary>
    private async Task ResetLayout()
    {
        try
        {
            // The reset is ignored while any entry's name is being edited.
            if (Templates.Any(template => template.IsInEditMode))
                return;

            // The flyout is closed before any dialog is shown.
            ShouldCloseFlyout = true;

            var overlayService = _tryGetOverlayService();
            if (overlayService != null)
            {
                // The prompt appears only when the current selection is marked as diverged;
                // otherwise the reset goes ahead silently.
                if (SelectedTemplate is { IsLayoutDiverged: true })
                {
                    var response = default(DialogResult);
                    // If it's the header template, or a built-in template then inform only about the discarding of changes
                    if (SelectedTemplate.IsHeaderTemplateInfo || SelectedTemplate.IsBuiltIn)
                    {
                        // Only a Yes result, shown as Discard, continues; Cancel and every other
                        // result stop the reset.
                        response = await overlayService.ShowMessage("Unsaved Changes", _discardChangesMessage, "Discard", null, "Cancel");
                        if (response != DialogResult.Yes) return;
                    }
                    else
                    {
                        var message = $"Your layout has diverged from the current template: {SelectedTemplate.Name}.{Environment.NewLine}Would you like to save your changes to this template before you continue?";
                        response = await overlayService.ShowMessage("Unsaved Changes", message, "Yes", "No");
                        // Yes saves into the current template first and a failed save stops; No
                        // discards the changes and continues; Cancel stops.
                        if (response is DialogResult.Cancel) return;
                        if (response is DialogResult.Yes)
                            if (!await _saveCurrentLayout()) return;
                    }
                }
            }

            // ToList takes a snapshot, because changing these flags triggers the property-change
            // subscription while the loop runs.
            foreach (var template in Templates.ToList())
            {
                template.IsSelected = false;
                template.IsLayoutDiverged = false;
            }
            DefaultTemplate.IsSelected = true;
            SelectedTemplate = DefaultTemplate;
            // Subscribers load the default layout after selection and divergence state have been
            // cleared.
            _templateSelected.OnNext(DefaultTemplate);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to reset layout.");
        }
    }

    /// <summary>
    /// Runs on every IsFavourite change of the default entry, including its initial value; only a
    /// true value clears the other entries.
    /// </summary>
    private void OnIsDefaultFavouriteChanged(bool value)
    {
        if (!_isPinningEnabled) return;
        try
        {
            if (value)
                foreach (var template in Templates.ToList())
                    template.IsFavourite = false;
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to update dashboard template.");
        }
    }

    /// <summary>
    /// Keeps at most one favourite among the entries and mirrors the flag into the underlying model
    /// so that saving persists it.
    /// </summary>
    private void OnIsFavouriteSelectionChanged(DashboardTemplateSelectorItemViewModel changedTemplate)
    {
        if (!_isPinningEnabled) return;
        try
        {
            if (changedTemplate == null) return;
            // Any change to a non-header entry clears the default's favourite first. For example,
            // pinning template A leaves the default unpinned, and the loop below clears every
            // other entry.
            DefaultTemplate.IsFavourite = changedTemplate is { IsHeaderTemplateInfo: true, IsFavourite: true };
            changedTemplate.Model.IsFavourite = changedTemplate.IsFavourite;
            if (!changedTemplate.IsFavourite)
            {
                // Unpinning the last favourite hands the favourite back to the default, so when at
                // least one entry besides the default exists, one favourite always remains.
                if (!Templates.Any(templateVM => templateVM.IsFavourite))
                    DefaultTemplate.IsFavourite = true;
                return;
            }
            // Unset favourite on template if still set from previous selection
            foreach (var template in Templates.Where(template => template.Id != changedTemplate.Id && template.IsFavourite).ToList())
            {
                template.IsFavourite = false;
                template.Model.IsFavourite = false;
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to update dashboard template.");
        }
    }

    /// <summary>
    /// Persists the manager's whole collection rather than just the changed entry.
    /// </summary>
    private void OnFinishedEditingTemplateName()
    {
        try
        {
            // at the moment only the name is editable so saving after finishing the edit will only affect name changes
            _templateManager.SaveTemplatesCollectionToFile();
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to update dashboard template.");
        }
    }

    /// <summary>
    /// Handles an entry that was deleted in the UI or removed from the manager. It falls back to
    /// the default when needed, moves the favourite to the default, and deletes the template from
    /// the manager.
    /// </summary>
    private void OnTemplateViewModelRemoved(DashboardTemplateSelectorItemViewModel removedTemplate)
    {
        try
        {
            // The null check guards against an empty entry, and the _disposing check stops
            // unsubscribe-time callbacks from deleting stored templates.
            if (_disposing || removedTemplate == null)
                return;

            // Ensure default template is selected if selected template has been removed
            if (removedTemplate.Id == SelectedTemplate?.Id || SelectedTemplate == null)
            {
                DefaultSelectedByDeletion = true;
                SelectedTemplate = DefaultTemplate;
                DefaultTemplate.IsSelected = true;
                _templateSelected.OnNext(DefaultTemplate);
            }

            removedTemplate.IsSelected = false;
            if (removedTemplate.IsFavourite)
            {
                // The favourite moves to the default so that a pinned entry still exists after the
                // deletion.
                DefaultTemplate.IsFavourite = true;
            }
            _templateManager.DeleteTemplate(removedTemplate.Id);
            SetHasTemplates();
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to remove dashboard template.");
        }
    }

    /// <summary>
    /// Set when a deletion forced the fallback to the default; this class never sets it back to
    /// false.
    /// </summary>
    public bool DefaultSelectedByDeletion { get; set; }

    /// <summary>
    /// Prompts about unsaved changes on the current selection, then selects the new entry and
    /// publishes it.
    /// </summary>
    private async Task OnTemplateSelected(DashboardTemplateSelectorItemViewModel selectedTemplate)
    {
        try
        {
            var overlayService = _tryGetOverlayService();
            if (overlayService != null)
            {
                if (SelectedTemplate is { IsLayoutDiverged: true })
                {
                    // The flyout is closed only when a dialog is about to appear.
                    ShouldCloseFlyout = true;
                    DialogResult response;
                    if (SelectedTemplate.IsHeaderTemplateInfo || SelectedTemplate.IsBuiltIn)
                    {
                        // If it's the header template, or a built-in template then inform only about the discarding of changes
                        response = await overlayService.ShowMessage("Unsaved Changes", _discardChangesMessage, "Discard", null, "Cancel");
                        if (response != DialogResult.Yes) return;
                    }
                    else
                    {
                        var message = $"Your layout has diverged from the current template: {SelectedTemplate.Name}.{Environment.NewLine}Would you like to save your changes to this template before you continue?";
                        response = await overlayService.ShowMessage("Unsaved Changes", message, "Yes", "No");
                        if (response is DialogResult.Cancel) return;
                        if (response is DialogResult.Yes)
                            // Don't select new template until save has finished because save very much relies on the current flyout being selected
                            if (!await _saveCurrentLayout()) return;
                    }
                }
            }

            // Passes true only for an entry not in edit mode, so the edit-mode guard is skipped
            // for it. A null entry or an entry in edit mode still honours the guard.
            SetSelectedTemplate(selectedTemplate, selectedTemplate?.IsInEditMode == false);
            // Publishes only when the selection actually changed to this entry; an edit-mode guard
            // that blocked the change suppresses the event.
            if (SelectedTemplate == selectedTemplate && selectedTemplate != null && !selectedTemplate.IsInEditMode)
                _templateSelected.OnNext(selectedTemplate);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to select dashboard template.");
        }
    }

    /// <summary>
    /// A null entry selects the default without clearing other entries' flags. Any other selection
    /// is refused while some entry is being edited, unless the call comes from template creation.
    /// </summary>
    private void SetSelectedTemplate(DashboardTemplateSelectorItemViewModel? selectedTemplate, bool isTemplateCreation = false)
    {
        try
        {
            if (selectedTemplate == null)
            {
                DefaultTemplate.IsSelected = true;
                SelectedTemplate = DefaultTemplate;
                ShouldCloseFlyout = true;
                return;
            }

            // Stops selection from moving away while an entry's name is being typed.
            if (!isTemplateCreation && Templates.Any(templateVM => templateVM.IsInEditMode))
                return;

            foreach (var template in Templates.ToList())
                template.IsSelected = selectedTemplate == template;

            // The flyout stays open for an entry in edit mode.
            ShouldCloseFlyout = !selectedTemplate.IsInEditMode;
            SelectedTemplate = selectedTemplate;
            selectedTemplate.IsSelected = true;
            // Needed when the default is not part of Templates, because the loop above never
            // reaches it then.
            DefaultTemplate.IsSelected = selectedTemplate == DefaultTemplate;
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to update dashboard template selection.");
        }
    }

    public void SetLayoutDivergedFromTemplate(Guid? selectedTemplateLayoutId, bool isDiverged)
    {
        // A null id means the layout belongs to the default entry; the lookup below still runs but
        // finds nothing unless an entry's Id compares equal to null.
        if (selectedTemplateLayoutId == null) DefaultTemplate.IsLayoutDiverged = isDiverged;

        var template = Templates.FirstOrDefault(templateVM => templateVM.Id == selectedTemplateLayoutId);
        if (template != null) template.IsLayoutDiverged = isDiverged;
    }

    public void SetHasTemplates()
    {
        // With the default, the save-as entry and one user template, Count is 3, so HasTemplates
        // is true; built-in entries count as well.
        HasTemplates = Templates.Count > 2; //ignore header, footer.
    }

    /// <summary>
    /// Raises the flag first so that removal callbacks fired by the disposals below return early.
    /// </summary>
    public void Dispose()
    {
        _disposing = true;
        _templateInfosSubscription?.Dispose();
        _templateInfoUpdatesSubscription?.Dispose();
        _templateSelectorItemsSubscription?.Dispose();
        _defaultTemplateSelectorItemSubscription?.Dispose();
        _templateSelected.Dispose();
    }
}
