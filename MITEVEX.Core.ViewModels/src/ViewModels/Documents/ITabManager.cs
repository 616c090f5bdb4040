using System;
using Dock.Model.Controls;
using Dock.Model.Core.Events;

namespace MITEVEX.Core.ViewModels.ViewModels.Documents;

/// <summary>
/// Contract for document tabs. Overloads without a dock leave the target dock to the
/// implementation. The Type overloads serve callers that know the tab type only at run time, and
/// unlike the generic ones they get no compile-time check that it derives from DocumentViewModel.
/// </summary>
public interface ITabManager 
{
    /// <summary>
    /// Selects and shows an existing tab of type T, or creates and docks a new one if needed.
    /// </summary>
    void SelectOrCreateTab<T>() where T : DocumentViewModel;

    /// <summary>
    /// Selects and shows an existing tab of type tabType, or creates and docks a new one if needed.
    /// </summary>
    void SelectOrCreateTab(Type tabType);
    
    /// <summary>
    /// Selects and shows an existing tab of type T, or creates and docks a new one in documentDock if needed.
    /// </summary>
    void SelectOrCreateTab<T>(IDocumentDock documentDock) where T : DocumentViewModel;

    /// <summary>
    /// Selects and shows an existing tab of type tabType, or creates and docks a new one in documentDock if needed.
    /// </summary>
    void SelectOrCreateTab(IDocumentDock documentDock, Type tabType);

    /// <summary>
    /// Selects and shows an existing tab of type T, or creates and docks a new one in rootDock if needed.
    /// </summary>
    void SelectOrCreateTab<T>(IRootDock rootDock) where T : DocumentViewModel;

    /// <summary>
    /// Selects and shows an existing tab of type tabType, or creates and docks a new one in rootDock if needed.
    /// </summary>
    void SelectOrCreateTab(IRootDock rootDock, Type tabType);
    
    /// <summary>
    /// Checks that a tab of type T exists.
    /// </summary>
    bool TabExists<T>() where T : DocumentViewModel;

    /// <summary>
    /// Checks that a tab matching the predicate exists.
    /// </summary>
    bool TabExists(Func<DocumentViewModel, bool> predicate);
    
    /// <summary>
    /// Search an existing tab by predicate.
    /// </summary>
    DocumentViewModel? FindTab(Func<DocumentViewModel, bool> predicate);
    
    /// <summary>
    /// Selects the given document (if it is in a document dock).
    /// </summary>
    void SelectTab(DocumentViewModel document);

    /// <summary>
    /// Adds the document as a tab if not already present.
    /// </summary>
    void AddTab(DocumentViewModel document);
    
    /// <summary>
    /// Adds the document as a tab in rootDock if not already present.
    /// </summary>
    void AddTab(IRootDock rootDock, DocumentViewModel document);

    /// <summary>
    /// Removes the tab from its document dock.
    /// </summary>
    void RemoveTab(DocumentViewModel document);
    
    /// <summary>
    /// Returns root dock the document belongs to.
    /// </summary>
    IRootDock? GetRootDock(DocumentViewModel document);

    /// <summary>
    /// Lets subscribe to dock events externally.
    /// Useful for logging or analytics.
    /// </summary>
    event EventHandler<ActiveDockableChangedEventArgs>? DocumentActivated;
    /// <summary>
    /// These events pass Dock's own argument types, so subscribers depend on Dock.Model.Core.Events
    /// directly. Each event is nullable and may have no subscribers.
    /// </summary>
    event EventHandler<DockableAddedEventArgs>? DocumentAdded;
    event EventHandler<DockableRemovedEventArgs>? DocumentRemoved;
    event EventHandler<DockableClosedEventArgs>? DocumentClosed;
    event EventHandler<DockableInitEventArgs>? DocumentInitialised;
    /// <summary>
    /// The window events carry window arguments rather than a document, even though they sit with
    /// the document events.
    /// </summary>
    event EventHandler<WindowRemovedEventArgs>? WindowRemoved;
    event EventHandler<WindowAddedEventArgs>? WindowAdded;
}
