/*
 * Tests the buffer manager's queues and the round-trip sampler. An all-items buffer handles each
 * item in enqueue order, skipping those its predicate matches. A last-item buffer collapses the
 * items queued while it is busy into the newest one. Discard mode, switched by buffer name, drops
 * enqueued items until it is turned off. The sampler keeps a window of the latest 200 samples for
 * its statistics. Each test gets its own manager and logger, and the manager is disposed after the
 * test.
 */
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Utilities.Tests;

public class BufferTests : IDisposable
{
    /// <summary>
    /// Bounds every wait, so a stalled buffer fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly RecordingLogger _logger = new();
    private readonly BufferManager _bufferManager;

    /// <summary>
    /// xUnit creates a new instance for each test, so no buffers are shared between tests.
    /// </summary>
    public BufferTests() => _bufferManager = new BufferManager(_logger);

    public void Dispose() => _bufferManager.Dispose();

    [Fact]
    public async Task An_all_items_buffer_runs_every_item_in_order_except_those_filtered_out()
    {
        var seen = new List<int>();
        var done = new TaskCompletionSource();
        // Returning true from the predicate filters an item out: 3 is skipped, and 5, the last
        // item, completes the test.
        var buffer = _bufferManager.CreateAllItemsBuffer<int>(i =>
        {
            seen.Add(i);
            if (i == 5)
                done.TrySetResult();
            return Task.CompletedTask;
        }, "all", i => i == 3);

        for (int i = 1; i <= 5; i++)
            await buffer.Enqueue(i);
        await done.Task.WaitAsync(Timeout);

        Assert.Equal(new[] { 1, 2, 4, 5 }, seen);
        // Handling must also log no errors.
        Assert.Empty(_logger.Errors);
    }

    [Fact]
    public async Task A_last_item_buffer_acts_only_on_the_newest_item_queued_while_it_was_busy()
    {
        var seen = new List<int>();
        var firstStarted = new TaskCompletionSource();
        var releaseFirst = new TaskCompletionSource();
        var done = new TaskCompletionSource();
        // Item 1 blocks until released. Items 2, 3 and 4 are queued meanwhile, and only 4 should
        // run after it.
        var buffer = _bufferManager.CreateLastItemBuffer<int>(async i =>
        {
            seen.Add(i);
            if (i == 1)
            {
                firstStarted.TrySetResult();
                await releaseFirst.Task;
            }
            else
                done.TrySetResult();
        }, 0, "last");

        await buffer.Enqueue(1);
        // Waiting until item 1 is actually running ensures the later items arrive while the buffer
        // is busy.
        await firstStarted.Task.WaitAsync(Timeout);
        for (int i = 2; i <= 4; i++)
            await buffer.Enqueue(i);
        releaseFirst.SetResult();
        await done.Task.WaitAsync(Timeout);

        Assert.Equal(new[] { 1, 4 }, seen);
    }

    [Fact]
    public async Task A_buffer_told_to_discard_work_drops_what_it_holds_until_told_otherwise()
    {
        var seen = new List<string>();
        var done = new TaskCompletionSource();
        var buffer = _bufferManager.CreateAllItemsBuffer<string>(s =>
        {
            seen.Add(s);
            done.TrySetResult();
            return Task.CompletedTask;
        }, "discard");

        // Discard mode is addressed by the name given at creation.
        await _bufferManager.SetBufferDiscardWork("discard", true);
        await buffer.Enqueue("dropped");
        // Gives the dropped item time to have been handled, if it were going to be, before discard
        // mode is switched off.
        await Task.Delay(200);
        await _bufferManager.SetBufferDiscardWork("discard", false);
        await buffer.Enqueue("kept");
        await done.Task.WaitAsync(Timeout);

        Assert.Equal(new[] { "kept" }, seen);
    }

    [Fact]
    public async Task Round_trip_statistics_cover_the_last_two_hundred_samples()
    {
        var rtt = new RttSamplingBuffer();
        // 201 samples, 0 to 200, go into a 200-sample window, so 0 falls out.
        for (int i = 0; i <= 200; i++)
            await rtt.AddAsync(i);

        var stats = rtt.GetStats();

        // Samples 1 to 200 remain: the median is 100.5 and the 99th percentile 198.01.
        Assert.Equal(200, stats.SampleCount);
        Assert.Equal(100.5, stats.P50Ms);
        // 0.99 × 199 gives position 197.01 in the sorted samples, 1% of the way from 198 to 199.
        Assert.Equal(198.01, stats.P99Ms);
        // 50 is the mean absolute distance of samples 1 to 200 from their mean, 100.5.
        Assert.Equal(50, stats.JitterMs);
        // An empty sampler reports zero samples.
        Assert.Equal(0, new RttSamplingBuffer().GetStats().SampleCount);
    }
}
