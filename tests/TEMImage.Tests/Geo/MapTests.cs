using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using TEMImage.Features.Map.Data.Repositories;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Domain.UseCases.Implementations;
using TEMImage.Features.Map.Presentation.Components.Basemap;
using TEMImage.Features.Map.Presentation.Components.ModelNode;
using TEMImage.Features.Map.Presentation.Components.Profile;
using TEMImage.Features.Map.Presentation.ViewModels;
using TEMImage.Features.Map.Presentation.Views;
using TEMImage.Features.Map.Service;
using TEMImage.Features.Map.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.ApplicationSettings.Settings;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Service;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.AvaloniaServices;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Settings;
using TEMImage.Tests.Data;

namespace TEMImage.Tests.Geo;

public class MapTests
{
    /// <summary>Serves one grey PNG for every tile path on 127.0.0.1, on a port free at the time.</summary>
    private sealed class LocalTileServer : IDisposable
    {
        /// <summary>
        /// Listens for HTTP on the prefix the constructor adds. Closing it in Dispose ends the
        /// serving loop.
        /// </summary>
        private readonly HttpListener _listener = new();
        private readonly byte[] _tile;
        /// <summary>
        /// Counts the requests served. The serving loop adds to it with Interlocked because it runs
        /// apart from the test, which polls the field.
        /// </summary>
        public int Requests;

        public LocalTileServer()
        {
            // Port 0 lets the system pick a free loopback port. The probe is stopped straight away
            // so the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A 256 by 256 light grey bitmap, encoded once as PNG and sent for every request
            // whatever its tile path.
            using var bitmap = new SKBitmap(256, 256);
            bitmap.Erase(SKColors.LightGray);
            _tile = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // The serving loop is started and not awaited. It runs while the listener is
            // listening.
            _ = ServeAsync();
        }

        public int Port { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                // Waits for the next request. Each request gets the same PNG, and closing the
                // response finishes it.
                var context = await _listener.GetContextAsync();
                Interlocked.Increment(ref Requests);
                context.Response.ContentType = "image/png";
                await context.Response.OutputStream.WriteAsync(_tile);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>The project explorer's choice of what the map shows: one project's stations.</summary>
    private sealed class Visibility : IMapProjectVisibilityContract
    {
        /// <summary>
        /// Starts empty and unpopulated, so the map shows no project until the test calls
        /// SetVisibility.
        /// </summary>
        private List<MapProjectGpsVisibility> _visible = [];
        public bool IsPopulated { get; private set; }
        public long CurrentGeneration { get; private set; }
        public IReadOnlyList<MapProjectGpsVisibility> VisibleProjects => _visible;
        public event EventHandler? DesiredStateChanged;
        public event EventHandler<int>? GpsLoadStateChanged;
        /// <summary>
        /// Showing a project replaces the whole selection with that one project, and hiding it
        /// empties the selection. No other project is kept.
        /// </summary>
        public void SetVisibility(int projectId, string? projectName, CoordinateSource displayMode, bool isVisible) =>
            ReplaceAll(isVisible ? [new MapProjectGpsVisibility(projectId, projectName ?? string.Empty, displayMode)] : []);
        public void SetDisplayMode(int projectId, CoordinateSource displayMode) { }
        /// <summary>
        /// Copies the list, marks the state as populated, raises the generation by one and fires
        /// DesiredStateChanged, the signal the map reacts to in the test.
        /// </summary>
        public void ReplaceAll(IReadOnlyList<MapProjectGpsVisibility> visibleProjects)
        {
            _visible = visibleProjects.ToList();
            IsPopulated = true;
            CurrentGeneration++;
            DesiredStateChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Every project reports the default load state. Reported states only raise
        /// GpsLoadStateChanged and are not stored.
        /// </summary>
        public MapProjectGpsLoadState GetGpsLoadState(int projectId) => default;
        public void ReportGpsLoadState(int projectId, MapProjectGpsLoadState state) => GpsLoadStateChanged?.Invoke(this, projectId);
    }

    /// <summary>Parts of other features the map asks for and this job does not use: no profiles, model nodes or saved views.</summary>
    private sealed class Unused : IProfileDrawingPort, IModelNodeDataPort, IDatabaseViewportStore, IDialog<MapsDialogInfo>
    {
        public event Action? ProfileLinesInvalidated;
        public Task<IReadOnlyList<ProfileLine>> GetProfileLinesAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<ProfileLine>>([]);
        /// <summary>
        /// Creating a profile throws NotSupportedException. The other members return empty lists or
        /// no saved viewport, or do nothing, so profiles, model nodes, saved views and dialogs stay
        /// out of the test.
        /// </summary>
        public Task<Result<long>> CreateProfileAsync(ProfileCreationRequest request, IReadOnlyList<ProfilePoint> points, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ModelCoordinate>> GetModelCoordinatesForInversionAsync(long inversionRunId, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<ModelCoordinate>>([]);
        public void SetLastViewport(string databaseKey, double centerLon, double centerLat, double resolution, bool hadData = true) { }
        public (double CenterLon, double CenterLat, double Resolution, bool HadData)? GetLastViewport(string databaseKey) => null;
        public void ShowDialog(Window owner, MapsDialogInfo info = default!) { }
        public Task ShowDialogAsync(Window owner, MapsDialogInfo info = default!) => Task.CompletedTask;
        public TResult ShowDialog<TResult>(Window owner, MapsDialogInfo info = default!) => default!;
        public Task<TResult> ShowDialogAsync<TResult>(Window owner, MapsDialogInfo info = default!) => Task.FromResult<TResult>(default!);
        public bool TryClose() => true;
        public bool TryUpdate(MapsDialogInfo info) => false;
        public bool TryShowExisting(Window owner) => false;
    }

    /// <summary>
    /// Polls condition up to 200 times, 25 ms apart, about five seconds in all. Each round runs the
    /// UI dispatcher's queued jobs so work posted to the UI thread moves on while the test waits.
    /// The final assert fails the test if the condition never held.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task The_map_shows_the_project_stations_over_a_local_basemap_and_the_live_GPS_marker_follows()
    {
        // Three stations 100 m east and 50 m north of each other, in UTM coordinates.
        using var workspace = await GeoWorkspace.CreateAsync((500000, 6200000), (500100, 6200050), (500200, 6200100));
        using var tiles = new LocalTileServer();
        // Preferences live in the workspace's own folder, so the basemap choice set here stays in
        // this test's file.
        var settings = new ApplicationSettingService(Path.Combine(workspace.Folder, "preferences.json"), NullLogger<ApplicationSettingService>.Instance, []);
        var basemaps = settings.RegisterFeatureSetting<BaseMapSettings>();
        // The doubled braces leave {z}, {x} and {y} in the template for the tile layer to fill.
        // The local server is the only provider, and it is made the default.
        var local = new BaseMapProviderSettings { Name = "Local", UrlTemplate = $"http://127.0.0.1:{tiles.Port}/{{z}}/{{x}}/{{y}}.png", MaxZoom = 19 };
        basemaps.Value = new BaseMapSettings { Providers = [local], DefaultProviderId = local.Id, Initialized = true };

        var events = new EventSystemService(new CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger());
        var dispatcher = new AvaloniaDispatcher();
        var unused = new Unused();
        var visibility = new Visibility();
        var repository = new MapDataRepository(workspace.Database, NullLogger<MapDataRepository>.Instance);
        var data = new MapDataViewModel(
            new MapBasemapHandler(new GetBaseMapOptionsUseCase(basemaps), events),
            new MapProfileHandler(events, unused, NullLogger<MapProfileHandler>.Instance, dispatcher),
            new MapModelNodeHandler(unused, events, basemaps, NullLogger<MapModelNodeHandler>.Instance, dispatcher),
            new LineCustomizationOptionsUseCase(repository), repository, new MapCustomizationRepository(workspace.Database),
            events, basemaps, NullLogger<MapDataViewModel>.Instance, workspace.Database,
            new MapViewportMemoryClient(unused), new MapProjectVisibilityClient(visibility), dispatcher);
        var display = new MapDisplayViewModel(settings.RegisterFeatureSetting<MapPreferencesSettings>());
        var host = new MapDisplayHostViewModel(data, display, unused, new ColorScaleViewModel(), events);

        var view = new MapDisplayView { DataContext = host };
        var window = new Window { Width = 800, Height = 600, Content = view };
        // Showing the window loads the view and gives the map its 800 by 600 size.
        window.Show();
        var map = view.FindControl<MapControl>("MapCtl")!.Map;

        // Turning the project on starts the load. Its three stations must appear as three features
        // in one memory layer, with the tile layer first, beneath them.
        visibility.SetVisibility((int)workspace.ProjectId, "Survey", CoordinateSource.StationStackCoordinates, true);
        await WaitUntil(() => map.Layers.OfType<MemoryLayer>().Any(l => l.Features.Count() == 3));
        Assert.IsType<TileLayer>(map.Layers.First());
        // At least one request shows that the basemap reached the local server.
        await WaitUntil(() => tiles.Requests > 0);

        var marker = view.FindControl<Ellipse>("LiveGpsMarker")!;
        // The live position is given as UTM easting and northing. This first position only has to
        // make the marker visible.
        events.Raise(new PlotCursorLiveGpsPositionChangedEvent(500000, 6200000, workspace.ProjectId));
        await WaitUntil(() => marker.IsVisible);
        var first = ((TranslateTransform)marker.RenderTransform!).X;
        // Moving 200 m east at the same northing has to shift the marker right, so its X offset
        // grows.
        events.Raise(new PlotCursorLiveGpsPositionChangedEvent(500200, 6200000, workspace.ProjectId));
        await WaitUntil(() => ((TranslateTransform)marker.RenderTransform!).X > first);
        window.Close();
        // Tile fetches still under way would reach the UI dispatcher after the test, while the next
        // test's is being set up: the disposed map hears no more of them.
        map.Dispose();
    }

    [Fact]
    public async Task Saving_stops_at_an_invalid_provider_marked_for_the_project_and_shows_why()
    {
        // A valid provider, and one whose empty URL template cannot pass the save's check.
        var good = new BaseMapProviderSettings { Name = "Local", UrlTemplate = "http://127.0.0.1/{z}/{x}/{y}.png" };
        var broken = new BaseMapProviderSettings { Name = "Broken", UrlTemplate = "" };
        var settings = new MemorySetting<BaseMapSettings> { Value = new BaseMapSettings { Providers = [good, broken], DefaultProviderId = good.Id, Initialized = true } };
        var manager = new BasemapManagerViewModel(settings, new GetBaseMapOptionsUseCase(settings),
            new EventSystemService(new CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger()), NullLogger<BasemapManagerViewModel>.Instance);
        manager.UpdateInfo(new MapsDialogInfo { IsDatabaseOpen = true, CurrentProjectProviderNames = [] });
        // Marks Providers[1] for the current project and selects Providers[0]. The save then has
        // to select the marked invalid provider and show the URL template error.
        manager.AddProviderToCurrentProjectCommand.Execute(manager.Providers[1]);
        manager.SelectedProvider = manager.Providers[0];

        await manager.SaveCommand.ExecuteAsync(null);

        Assert.Same(manager.Providers[1], manager.SelectedProvider);
        // The expected text is read from the same localized resource, so the check does not depend
        // on one UI language.
        Assert.Equal(TEMImage.Lang.Resources.Basemap_UrlTemplateRequired, manager.StatusMessage);
    }
}
