/*
 * Builds one isolated processing session per document. Each Create call makes a private event bus,
 * new axis and cursor sync groups, an active-project scope and the three plot view models, then
 * records them in a ScopedSession. Two global events are copied into the session bus, and live GPS
 * cursor events are copied back out to the global bus. The primary window's cursor group and every
 * session's cursor group join a relay list, so a cursor moved in one window is mirrored into the
 * others while a single owner is tracked. Release takes the same view model instance and undoes
 * the relay membership before disposing the plot view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.AuxPlot.Presentation.ViewModels;
using TEMImage.Features.DataPlot.Presentation.ViewModels;
using TEMImage.Features.DataPlot.Service;
using TEMImage.Features.ModelPlot.Presentation.ViewModels;
using TEMImage.Features.ModelPlot.Service;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Events.SoundingPlot;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Events.Service;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.UI.Views.ProcessingSection;

/// <summary>
/// Creates one <see cref="ProcessingSectionViewModel"/> per Processing document.
/// Each session owns a dedicated scoped event system and a scoped plot shell cluster.
/// Global events are forwarded into scoped events with source attribution.
/// </summary>
public sealed class ProcessingSectionFactory
{
    private readonly IServiceProvider _services;
    private readonly IEventSystem _globalEvents;
    private readonly IAxisSyncGroupFactory _axisGroupFactory;
    private readonly ICursorSyncGroupFactory _cursorGroupFactory;
    private readonly IActiveProjectScopeFactory _activeProjectScopeFactory;
    private readonly IAppSettings _appSettings;
    private readonly ISettingReader<KeyboardShortcutSettings> _shortcutSettings;
    /// <summary>
    /// Live sessions, found by view model reference in Release.
    /// </summary>
    private readonly List<ScopedSession> _sessions = [];
    /// <summary>
    /// Relay targets: the primary group registered in the constructor plus one member per open
    /// session.
    /// </summary>
    private readonly List<CursorRelayMember> _cursorRelayMembers = [];
    /// <summary>
    /// Member whose active, non-relayed cursor was seen last, or null when no window owns the
    /// cursor; it stops an inactive state from another window from clearing the owner's mirrored
    /// cursor.
    /// </summary>
    private CursorRelayMember? _cursorRelayOwner;

    /// <summary>
    /// Initializes a new factory for creating per-document processing sessions.
    /// </summary>
    /// <param name="services">Service provider used to resolve scoped plot shell dependencies.</param>
    /// <param name="globalEvents">Application-wide event system bridged into each scoped session.</param>
    /// <param name="axisGroupFactory">Factory used to create an <see cref="IAxisSyncGroup"/> for each document.</param>
    /// <param name="cursorGroupFactory">Factory used to create an <see cref="ICursorSyncGroup"/> for each document.</param>
    /// <param name="primaryCursorGroup">The primary window cursor group owned by the main window.</param>
    /// <param name="activeProjectScopeFactory">Factory that creates a per-window active-project selection scope.</param>
    /// <param name="appSettings">Shared application settings.</param>
    public ProcessingSectionFactory(
        IServiceProvider services,
        IEventSystem globalEvents,
        IAxisSyncGroupFactory axisGroupFactory,
        ICursorSyncGroupFactory cursorGroupFactory,
        ICursorSyncGroup primaryCursorGroup,
        IActiveProjectScopeFactory activeProjectScopeFactory,
        IAppSettings appSettings,
        ISettingReader<KeyboardShortcutSettings> shortcutSettings)
    {
        _services = services;
        _globalEvents = globalEvents;
        _axisGroupFactory = axisGroupFactory;
        _cursorGroupFactory = cursorGroupFactory;
        _activeProjectScopeFactory = activeProjectScopeFactory;
        _appSettings = appSettings;
        _shortcutSettings = shortcutSettings;
        // This class never removes the primary group, so it stays a relay target for as long as
        // the factory exists.
        RegisterCursorRelayMember(primaryCursorGroup);
    }

    /// <summary>
    /// Creates a new <see cref="ProcessingSectionViewModel"/> with its own scoped event bus,
    /// per-plot axis/cursor sync groups, and fully independent plot shell instances.
    /// </summary>
    public ProcessingSectionViewModel Create()
    {
        // A new messenger per session keeps events raised inside one document from reaching other
        // documents' subscribers.
        var scopedEvents = new EventSystemService(new WeakReferenceMessenger());
        var axisGroup = _axisGroupFactory.CreateGroup();
        var cursorGroup = _cursorGroupFactory.CreateGroup();
        var activeProjectService = _activeProjectScopeFactory.CreateScope(scopedEvents);

        // ActivatorUtilities takes the explicit arguments by type and resolves any remaining
        // constructor parameters from the service provider.
        var modelVM = ActivatorUtilities.CreateInstance<ModelPlotShellViewModel>(
            _services, scopedEvents, axisGroup, cursorGroup, new ModelPlotActiveProjectClient(activeProjectService));
        var dataPlotVM = ActivatorUtilities.CreateInstance<DataPlotShellViewModel>(
            _services, scopedEvents, axisGroup, cursorGroup, new DataPlotActiveProjectClient(activeProjectService));
        var auxPlotVM = ActivatorUtilities.CreateInstance<AuxiliaryPlotViewModel>(
            _services, scopedEvents, axisGroup, cursorGroup);
        var processingSection = new ProcessingSectionViewModel(
            modelVM, dataPlotVM, auxPlotVM, scopedEvents, _appSettings, _shortcutSettings);

        // Registering subscribes to the cursor group at once, so relaying starts before the
        // session is bridged or stored.
        var session = new ScopedSession(scopedEvents, processingSection, RegisterCursorRelayMember(cursorGroup));

        BridgeGlobalEvents(session);
        _sessions.Add(session);
        // Runs last, after the plot view models and bridges are attached to the scoped bus.
        activeProjectService.ReplayCurrentSelection(scopedEvents);

        return processingSection;
    }

    /// <summary>
    /// Releases plot and map state for the document. Called when it is closed.
    /// </summary>
    public void Release(ProcessingSectionViewModel vm)
    {
        // Matching is by reference, so an unknown or already released view model returns without
        // effect, and a second Release is harmless.
        var session = _sessions.FirstOrDefault(s => s.ViewModel == vm);
        if (session is null) return;

        // Ownership must be released before removal, because RemoveCursorRelayMember clears the
        // owner field and would otherwise skip the hiding broadcast.
        ReleaseCursorRelayOwnership(session.CursorRelayMember);
        RemoveCursorRelayMember(session.CursorRelayMember);
        session.Dispose();
        _sessions.Remove(session);
    }

    private void BridgeGlobalEvents(ScopedSession session)
    {
        // The session object is the subscriber token, and the same event instance is raised again
        // on the session bus.
        _globalEvents.Subscribe<InversionCompletedEvent>(session,
            (_, e) => session.ScopedEvents.Raise(e, sourceMember: "BridgeGlobalEvents"));

        _globalEvents.Subscribe<SoundingPointFilteringChangedEvent>(session,
            (_, e) => session.ScopedEvents.Raise(e, sourceMember: "BridgeGlobalEvents"));

        // Opposite direction: live GPS cursor positions from this document are raised on the
        // global bus.
        session.ScopedEvents.Subscribe<PlotCursorLiveGpsPositionChangedEvent>(session,
            (_, e) => _globalEvents.Raise(e, sourceMember: "BridgeGlobalEvents"));
    }

    private CursorRelayMember RegisterCursorRelayMember(ICursorSyncGroup group)
    {
        var member = new CursorRelayMember(group, Guid.NewGuid());
        member.Subscription = group.Subscribe(member.RelayId, state => RelayCursorToOtherWindows(member, state));
        _cursorRelayMembers.Add(member);
        return member;
    }

    private void RelayCursorToOtherWindows(CursorRelayMember source, SharedCursorState state)
    {
        // States marked as relayed are dropped, so a mirrored cursor is not sent on again and
        // cannot bounce between windows.
        if (state.IsRelayed) return;
        // Example: A goes active, so owner becomes A and the state is relayed. B then goes
        // inactive while A owns, so nothing is relayed. A goes inactive, so the owner is cleared
        // and the hide is relayed. With no owner, inactive states pass through.
        if (state.IsActive)
            _cursorRelayOwner = source;
        else if (_cursorRelayOwner is not null)
        {
            if (!ReferenceEquals(_cursorRelayOwner, source)) return;
            _cursorRelayOwner = null;
        }

        RelayCursorStateToOtherWindows(source, state);
    }

    private void RelayCursorStateToOtherWindows(CursorRelayMember source, SharedCursorState state)
    {
        foreach (var target in _cursorRelayMembers)
        {
            if (ReferenceEquals(target, source)) continue;
            // Only a state with a position needs the section check. A state without one is sent
            // unchanged.
            if (state.XPosition is not null)
            {
                var targetSection = target.Group.ActiveSection;
                // Example: the source is on section S1 and the target shows S2, so the target gets
                // a null position and its cursor is hidden. If either section is null, the
                // position is passed on.
                if (state.Section is not null && targetSection is not null && !state.Section.Equals(targetSection))
                {
                    target.Group.SetCursor(new CursorIntent(target.RelayId, null, state.Section, true, state.AxisMode));
                    continue;
                }
            }
            // Each intent carries the target's own relay id and a true flag.
            target.Group.SetCursor(new CursorIntent(target.RelayId, state.XPosition, state.Section, true, state.AxisMode));
        }
    }

    private void ReleaseCursorRelayOwnership(CursorRelayMember member)
    {
        if (!ReferenceEquals(_cursorRelayOwner, member)) return;

        var state = member.Group.GetCurrentCursor();
        // A broadcast happens only if the closing window's current cursor is active and is its
        // own, not a relayed one.
        if (state is null || !state.Value.IsActive || state.Value.IsRelayed) return;

        _cursorRelayOwner = null;
        // A null position with IsActive false tells the other windows to hide the mirrored cursor,
        // keeping the section and axis mode.
        RelayCursorStateToOtherWindows(member, new SharedCursorState(null, state.Value.Section, false, state.Value.AxisMode));
    }

    private void RemoveCursorRelayMember(CursorRelayMember member)
    {
        if (ReferenceEquals(_cursorRelayOwner, member))
            _cursorRelayOwner = null;

        // Subscription is assigned after construction, so it may be null.
        member.Subscription?.Dispose();
        _cursorRelayMembers.Remove(member);
    }

    /// <summary>
    /// Pairs a cursor group with the id it uses when subscribing and sending intents. Ownership and
    /// skip checks compare members by reference.
    /// </summary>
    private sealed class CursorRelayMember(ICursorSyncGroup group, Guid relayId)
    {
        public ICursorSyncGroup Group { get; } = group;
        public Guid RelayId { get; } = relayId;
        public IDisposable? Subscription { get; set; }
    }

    /// <summary>
    /// Holds what Release needs to find and tear down a document: its bus, view model and relay
    /// member.
    /// </summary>
    private sealed class ScopedSession(
        EventSystemService scopedEvents,
        ProcessingSectionViewModel viewModel,
        CursorRelayMember cursorRelayMember) : IDisposable
    {
        public EventSystemService ScopedEvents { get; } = scopedEvents;
        public ProcessingSectionViewModel ViewModel { get; } = viewModel;
        public CursorRelayMember CursorRelayMember { get; } = cursorRelayMember;

        /// <summary>
        /// Each plot view model is disposed only if it implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            (ViewModel.ModelVM as IDisposable)?.Dispose();
            (ViewModel.DataPlotVM as IDisposable)?.Dispose();
            (ViewModel.AuxPlotVM as IDisposable)?.Dispose();
        }
    }
}
