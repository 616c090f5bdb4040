/*
 * Checks task manager widget view models against stubbed nannies. Each stub records the callbacks
 * a widget passes to SubscribeToDataUpdated, so a test can push snapshots through them or see
 * which widgets are still subscribed. Widgets are driven through InitializeAsync, StartAsync and
 * StopAsync in that order. Changes a widget makes are awaited with Desk.Until rather than asserted
 * at once.
 */
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The task manager's widgets show what their nannies measure, and stop taking it once closed.
/// </summary>
public class TaskManagerTests
{
    [Fact]
    public async Task TheSystemWidgetShowsTheNannysLatestMeasurements()
    {
        await using var desk = await Desk.StartAsync();
        var subscribers = new List<Func<SystemPerformanceSnapshot, Task>>();
        // History returns an empty list, and the subscription callback is kept only when the type
        // is Subscribe.
        var nanny = Stub<INanny<SystemPerformanceSnapshot, NannyStatus>>.Create(
            ("History", () => new List<SystemPerformanceSnapshot>()),
            ("SubscribeToDataUpdated", (SWSubscribeType type, Func<SystemPerformanceSnapshot, Task> callback) =>
            {
                if (type == SWSubscribeType.Subscribe) subscribers.Add(callback);
            }));
        var widget = new SystemNannyViewModel(nanny);
        await widget.InitializeAsync();
        // InitializeAsync must have subscribed, or the snapshot below would reach no one.
        Assert.NotEmpty(subscribers);

        var snapshot = new SystemPerformanceSnapshot { SnapshotTime = DateTime.UtcNow };
        // Each key carries a distinct value, so the check below shows which key fed which figure:
        // 12.5 goes to Utilisation, 40 to ThreadCount and 3 to Latency.
        snapshot.Metrics["CPU (c) Ixnoren % CPU Utilisation"] = 12.5m;
        snapshot.Metrics["ThreadPool (a): ThreadCount (created)"] = 40m;
        snapshot.Metrics["ThreadPool (f): Latency (ms)"] = 3m;
        foreach (var subscriber in subscribers)
            await subscriber(snapshot);

        // The widget sets the figures one after another on the update's thread.
        await Desk.Until(() => widget.CPUUsage.Utilisation == 12.5m && widget.CPUUsage.ThreadCount == 40m && widget.CPUUsage.Latency == 3m);
        // The process has been up a while.
        await Desk.Until(() => widget.CPUUsage.UpTime > TimeSpan.Zero);
        // Stopping the widget ends its work before the desk is disposed.
        await widget.StopAsync();
    }

    [Fact]
    public async Task TheBuffersWidgetMarksOnlyBuffersNearlyFull()
    {
        await using var desk = await Desk.StartAsync();
        // update holds the widget's subscription callback. If it stays null, the widget never
        // subscribed and the ! below throws.
        Func<BufferSnapshots, Task>? update = null;
        var nanny = Stub<INanny<BufferSnapshots, NannyStatus>>.Create(
            ("SubscribeToDataUpdated", (SWSubscribeType type, Func<BufferSnapshots, Task> callback) =>
            {
                if (type == SWSubscribeType.Subscribe) update = callback;
            }));
        var widget = new BufferNannyViewModel(nanny);
        await widget.InitializeAsync();

        // Sends two buffers, one at 12 percent used and one at 90.
        await update!(new BufferSnapshots([
            new BufferStatus { Id = Guid.NewGuid(), Name = "orders", PercentUsed = 12 },
            new BufferStatus { Id = Guid.NewGuid(), Name = "trades", PercentUsed = 90 }]));
        await Desk.Until(() => widget.DataGrid.Rows.Count == 2);
        // Rows are keyed by name, so their order does not matter.
        var rows = widget.DataGrid.Rows.Cast<BufferStatusViewModel>().ToDictionary(row => row.Row.Name);
        // Only the buffer at 90 percent is a Warning, while the one at 12 stays Neutral. This puts
        // the cut-off above 12 and at or below 90.
        Assert.Equal(VirtualGrid.Common.Sentiment.Neutral, rows["orders"].GetSentiment(BufferStatusGridMetaData.Columns.PercentUsed));
        Assert.Equal(VirtualGrid.Common.Sentiment.Warning, rows["trades"].GetSentiment(BufferStatusGridMetaData.Columns.PercentUsed));
        await widget.StopAsync();
    }

    [Fact]
    public async Task TheGridWidgetsLeaveTheirNanniesWhenTheyClose()
    {
        await using var desk = await Desk.StartAsync();
        // Subscribing adds a callback and any other type removes it, so the set holds the
        // callbacks still subscribed.
        var subscribed = new HashSet<Delegate>();
        // One generic stub factory serves all three widget kinds, and each stub returns its given
        // snapshot from Snapshot.
        INanny<TSnapshot, TStatus> Nanny<TSnapshot, TStatus>(TSnapshot snapshot) where TStatus : NannyStatus =>
            Stub<INanny<TSnapshot, TStatus>>.Create(
                ("Snapshot", () => snapshot),
                ("SubscribeToDataUpdated", (SWSubscribeType type, Func<TSnapshot, Task> callback) =>
                {
                    if (type == SWSubscribeType.Subscribe) subscribed.Add(callback); else subscribed.Remove(callback);
                }));
        IDockableContent[] widgets =
        [
            new BufferNannyViewModel(Nanny<BufferSnapshots, NannyStatus>(new BufferSnapshots([]))),
            new ExchangeStabilityNannyViewModel(Nanny<StabilitySnapshots, NannyStatus>(new StabilitySnapshots([]))),
            new InternetHealthEndPointPingViewModel(Nanny<InternetHealthSnapshot, InternetStatus>(new InternetHealthSnapshot())),
        ];
        foreach (var widget in widgets)
            await widget.InitializeAsync();
        // As many callbacks as widgets must be subscribed after initialisation.
        Assert.Equal(widgets.Length, subscribed.Count);

        foreach (var widget in widgets)
            await widget.StopAsync();
        // Stopping every widget must unsubscribe every callback.
        Assert.Empty(subscribed);
    }

    [Fact]
    public async Task TheTimeSyncWidgetsClockStopsWhenItCloses()
    {
        await using var desk = await Desk.StartAsync();
        var nanny = Stub<INanny<TimeDataSnapshot, NannyStatus>>.Create(
            ("Status", () => new NannyStatus(NannyStatusLevel.Ok, DateTime.UtcNow)));
        var widget = new TimeSyncNannyViewModel(nanny, Stub<ISystemService>.Create());
        await widget.InitializeAsync();
        await widget.StartAsync();
        // CurrentTime leaving its default shows the clock has ticked at least once.
        await Desk.Until(() => widget.CurrentTime != default);

        await widget.StopAsync();
        // A short wait lets any tick already under way finish. After that, CurrentTime must stay
        // the same over a further 300 ms.
        await Task.Delay(100);
        var shown = widget.CurrentTime;
        await Task.Delay(300);
        Assert.Equal(shown, widget.CurrentTime);
    }
}
