using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The task manager's system widget shows what the system nanny measures.
/// </summary>
public class TaskManagerTests
{
    [Fact]
    public async Task TheSystemWidgetShowsTheNannysLatestMeasurements()
    {
        await using var desk = await Desk.StartAsync();
        var subscribers = new List<Func<SystemPerformanceSnapshot, Task>>();
        var nanny = Stub<INanny<SystemPerformanceSnapshot, NannyStatus>>.Create(
            ("History", () => new List<SystemPerformanceSnapshot>()),
            ("SubscribeToDataUpdated", (SWSubscribeType type, Func<SystemPerformanceSnapshot, Task> callback) =>
            {
                if (type == SWSubscribeType.Subscribe) subscribers.Add(callback);
            }));
        var widget = new SystemNannyViewModel(nanny);
        await widget.InitializeAsync();
        Assert.NotEmpty(subscribers);

        var snapshot = new SystemPerformanceSnapshot { SnapshotTime = DateTime.UtcNow };
        snapshot.Metrics["CPU (c) Ixnoren % CPU Utilisation"] = 12.5m;
        snapshot.Metrics["ThreadPool (a): ThreadCount (created)"] = 40m;
        snapshot.Metrics["ThreadPool (f): Latency (ms)"] = 3m;
        foreach (var subscriber in subscribers)
            await subscriber(snapshot);

        // The widget sets the figures one after another on the update's thread.
        await Desk.Until(() => widget.CPUUsage.Utilisation == 12.5m && widget.CPUUsage.ThreadCount == 40m && widget.CPUUsage.Latency == 3m);
        // The process has been up a while.
        await Desk.Until(() => widget.CPUUsage.UpTime > TimeSpan.Zero);
        await widget.StopAsync();
    }
}
