/*
 * Defines a sidebar entry as a fixed title, icon and content pair, plus a content base class. The
 * base class lets content ask its sidebar to close through an observable, and receive activation,
 * deactivation and close hooks from the sidebar.
 */
using System.Reactive;
using System.Reactive.Subjects;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.SideBar
{

   // ------------------------------------------------------------------
   // Item container
   // ------------------------------------------------------------------
   public class SideBarItemViewModel(string title, string icon, SideBarItemContentBase content) : ViewModelBase
   {
      public string Title { get; } = title;
      public string Icon { get; } = icon;
      public SideBarItemContentBase Content { get; } = content;
   }

   // ------------------------------------------------------------------
   // Content base
   // ------------------------------------------------------------------
   public abstract class SideBarItemContentBase : ViewModelBase
   {
      /// <summary>
      /// Kept private so only derived content can emit, through TriggerMenuClosure.
      /// </summary>
      private readonly Subject<Unit> _closeMenu = new();

      // Content requests the sidebar to close via this signal
      public IObservable<Unit> CloseMenu => _closeMenu;

      /// <summary>
      /// Each call emits once. SideBarViewModel answers by setting IsOpen to IsPinned, so a pinned
      /// sidebar stays open.
      /// </summary>
      protected void TriggerMenuClosure() => _closeMenu.OnNext(Unit.Default);

      // Content may react when it's activated/deactivated
      public virtual void OnContentActivated() { }
      /// <summary>
      /// Called when another item is selected while the sidebar is open, and when the sidebar
      /// closes.
      /// </summary>
      public virtual void OnContentDeactivated() { }
      /// <summary>
      /// Runs after OnContentDeactivated when IsOpen turns false.
      /// </summary>
      public virtual void OnSideBarClosed() { }
   }

}
