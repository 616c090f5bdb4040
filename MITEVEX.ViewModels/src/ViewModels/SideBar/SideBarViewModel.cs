/*
 * Holds the sidebar's items, selection and open and pinned flags, and keeps content hooks in step
 * with them. Commands toggle the open and pinned states. Item content can request closing through
 * CloseMenu. The change hooks activate or deactivate the selected content whenever the selection
 * or IsOpen changes. When IsHostWindow is false, selecting an item opens the sidebar and closing
 * it clears the selection. When it is true, the selection survives closing.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace MITEVEX.ViewModels.ViewModels.SideBar;

public partial class SideBarViewModel : MITEVEX.Core.ViewModels.ViewModels.ViewModelBase, IDisposable
{
   public ObservableCollection<SideBarItemViewModel> Items { get; } = [];

   [ObservableProperty]
   public partial SideBarItemViewModel SelectedItem { get; set; }

   [ObservableProperty]
   public partial bool IsOpen { get; set; }

   [ObservableProperty]
   public partial bool IsPinned { get; set; }

   public ICommand ToggleSideBarExpandedCommand { get; }
   public ICommand ToggleSideBarPinnedCommand { get; }
   public ICommand ToggleLogsCommand { get; set; }

   public string AppVersion { get; }

   public bool IsHostWindow { get; set; }

   private readonly CompositeDisposable _disposables = [];
   private readonly DevToolsSideBarViewModel _devToolsSideBarItem;

   private bool _isClickToOpen = false;

   /// <summary>
   /// The selection at the previous item click. A second click on the same item while open closes
   /// the sidebar.
   /// </summary>
   private SideBarItemViewModel _prevSelectedItem = null;

   public SideBarViewModel(IAppUpdater appUpdater, DevToolsSideBarViewModel devToolsSideBarItem)
   {
      _devToolsSideBarItem = devToolsSideBarItem;
      AppVersion = appUpdater.GetCurrentVersionString();

      // Ignored while pinned, so a pinned sidebar can only be closed by unpinning it.
      ToggleSideBarExpandedCommand = ReactiveCommand.Create(() =>
      {
         if (IsPinned)
            return;

         bool newValue = !IsOpen;
         if (newValue == false)
            IsPinned = false;
         IsOpen = newValue;
      });

      ToggleSideBarPinnedCommand = ReactiveCommand.Create(() =>
      {
         bool newValue = !IsPinned;
         // IsPinned is assigned first, then IsOpen. Pinning therefore opens the sidebar and
         // unpinning closes it.
         IsOpen = IsPinned = newValue;
      });


      // Subscribes to the CloseMenu of every item added later. These subscriptions live in
      // _disposables until Dispose, so removing an item does not end its subscription.
      Items.ToObservableChangeSet()
         .OnItemAdded(SubscribeToSideBarItemClosureEvent)
         .Subscribe()
         .DisposeWith(_disposables);
   }

   private void OnCloseMenuEvent()
   {
      IsOpen = IsPinned;
   }

   private void SubscribeToSideBarItemClosureEvent(SideBarItemViewModel item)
   {
      item.Content.CloseMenu
         .Subscribe(_ => OnCloseMenuEvent())
         .DisposeWith(_disposables);
   }

   /// <summary>
   /// IsPinned is set before IsOpen. If Items is empty, SelectedItem stays null. When IsHostWindow
   /// is false, selecting the default item already opens the sidebar through OnSelectedItemChanged.
   /// </summary>
   internal void RestorePinState(bool isPinned)
   {
      IsPinned = isPinned;

      // If pinned but nothing is selected, pick a sensible default.
      if (isPinned && SelectedItem == null)
      {
         SelectedItem = Items.FirstOrDefault();
      }

      IsOpen = isPinned;
   }

   [RelayCommand]
   private void AddDevToolsToSideBar()
   {
      // Matches on the content instance, so the same call adds the Dev Tools entry or removes it.
      var devToolSideBarItem = Items.FirstOrDefault(x => x.Content == _devToolsSideBarItem);
      if (devToolSideBarItem == null)
      {
         Items.Add(new SideBarItemViewModel("Dev Tools", "iconDevTools", _devToolsSideBarItem));
      }
      else
      {
         Items.Remove(devToolSideBarItem);
      }

   }

   [RelayCommand]
   private void SideBarItemClicked(object arg)
   {
      try
      {
         _isClickToOpen = !_isClickToOpen;

         // Example: a click on A sets _prevSelectedItem to A. A second click on A while open
         // closes and unpins the sidebar.
         if (IsOpen && SelectedItem != null && _prevSelectedItem == SelectedItem)
         {
            IsOpen = IsPinned = false;
         }

         _prevSelectedItem = SelectedItem;
      }
      catch (Exception ex)
      {
         GlobalServices.Logger.Error_UI(ex, nameof(SideBarItemClicked));
      }
   }
   /// <summary>
   /// Runs before SelectedItem is replaced, so the old content is deactivated only if it was
   /// visible.
   /// </summary>
   partial void OnSelectedItemChanging(SideBarItemViewModel value)
   {
      if (IsOpen)
         SelectedItem?.Content.OnContentDeactivated();
   }

   partial void OnSelectedItemChanged(SideBarItemViewModel value)
   {
      // IsOpen is captured before it may be set to true. A closed sidebar activates the new
      // content once, through OnIsOpenChanged, not twice.
      bool isOpen = IsOpen;

      if (!IsHostWindow && value != null)
      {
         IsOpen = true;
      }

      if (isOpen)
         value?.Content.OnContentActivated();
   }
   partial void OnIsOpenChanged(bool value)
   {
      if (value)
         SelectedItem?.Content.OnContentActivated();
      else
         SelectedItem?.Content.OnContentDeactivated();

      _isClickToOpen = value && _isClickToOpen;

      // Deactivation and OnSideBarClosed run before the selection is cleared. Clearing it
      // afterwards does not deactivate a second time, because IsOpen is already false when
      // OnSelectedItemChanging checks it.
      if (!value)
      {
         SelectedItem?.Content.OnSideBarClosed();
         if (!IsHostWindow)
         {
            SelectedItem = null;
            _prevSelectedItem = null;
         }
      }
      else if (IsHostWindow)
         _prevSelectedItem = SelectedItem;
   }

   public void Dispose()
   {
      // Subscriptions end first, so clearing Items below no longer reaches the change-set handler.
      _disposables?.Dispose();

      SelectedItem = null;
      _prevSelectedItem = null;
      Items.Clear();
   }
}
