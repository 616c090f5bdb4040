using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using MITEVEX.Engine.PC;

namespace BriveZa;

/// <summary>
/// Attaches a composition child visual that samples the render thread's current CPU-time handle
/// so the CPU readout can track the render thread independently of the UI thread.
/// </summary>
internal static class RenderThreadCpuProbe
{
    // The render thread doesn't call back to us unless something tells it to. Sending a message from any
    // thread is enough to wake up the render thread and get a fresh capture on its schedule. This timer
    // forces a capture periodically so the UI doesn't have to wait for the next natural frame.
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// If the window has no composition visual, nothing is attached and no timer starts.
    /// </summary>
    public static void Attach(Avalonia.Controls.Window window, PCHealthMonitor pcHealthMonitor)
    {
        var hostVisual = ElementComposition.GetElementVisual(window);
        if (hostVisual == null)
        {
            return;
        }

        var compositor = hostVisual.Compositor;
        var probeVisual = compositor.CreateCustomVisual(new ProbeHandler(pcHealthMonitor));
        ElementComposition.SetElementChildVisual(window, probeVisual);

        // Poke once right away so we pick the handle up before the first user interaction, and
        // then on a timer in case nothing else sends a message to the render thread.
        probeVisual.SendHandlerMessage(ProbeHandler.CaptureMessage);

        // Each tick only sends a message. The handler returns early while the render thread id is
        // unchanged, so repeated ticks cost little.
        var recheckTimer = new DispatcherTimer(RecheckInterval, DispatcherPriority.Background, (_, _) =>
        {
            probeVisual.SendHandlerMessage(ProbeHandler.CaptureMessage);
        });
        recheckTimer.Start();

        // Tie the timer's lifetime to the window.
        window.Closed += (_, _) => recheckTimer.Stop();
    }

    private sealed class ProbeHandler : CompositionCustomVisualHandler
    {
        /// <summary>
        /// Messages are compared by reference, so any other message object is ignored.
        /// </summary>
        public static readonly object CaptureMessage = new();

        private PCHealthMonitor _pcHealthMonitor;
        private long? _capturedThreadId;

        public ProbeHandler(PCHealthMonitor pcHealthMonitor)
        {
            _pcHealthMonitor = pcHealthMonitor;
        }

        /// <summary>
        /// This runs on the render thread, so the captured id and handle belong to that thread.
        /// </summary>
        public override void OnMessage(object message)
        {
            try
            {
                if (message != CaptureMessage)
                {
                    return;
                }

                // Only re-open the handle when the current OS thread id differs from what we last monitored.
                var currentThreadId = ThreadCpuHandle.GetCurrentOsThreadId();
                // When the id cannot be read, the stored id stays null, so every message captures
                // the handle again.
                if (currentThreadId.HasValue && currentThreadId == _capturedThreadId)
                {
                    return;
                }

                var handle = ThreadCpuHandle.CaptureCurrentThread();
                // A failed capture leaves the stored id unchanged, so the next message retries.
                if (handle == null)
                {
                    return;
                }

                _capturedThreadId = currentThreadId;
                _pcHealthMonitor.SetMonitoredThread("CPU (g): Render thread % of one core", handle);
            }
            catch (Exception)
            {
                // Native call failure is non-fatal.
            }
        }

        public override void OnRender(ImmediateDrawingContext drawingContext)
        {
            // No visual output — this visual only exists to run OnMessage on the render thread.
        }
    }
}
