/*
 * Declares contracts for turning device components into a device record, probing an HTTPS endpoint
 * with cancellation, and running full or quick diagnostics that can be extended with async
 * callbacks receiving a StringBuilder. It also defines an enum of probe failure kinds. The probe
 * contract and the failure enum are internal to this assembly.
 */
using MITEVEX.Models.EngineModels;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Utilities
{

    public interface IDeviceIdBuilder
    {
        MITEVEX.WebService.Models.Device GetCurrentDevice(MITEVEX.WebService.Models.DeviceComponents components);
    }

    internal interface IHttpsConnectivityProbe
    {
        Task<HttpsProbeResult> ProbeAsync(Uri endpoint, CancellationToken cancellationToken);
    }

    public interface IDiagnosticTool
    {
        Task<DiagnosticTestResult> RunFullDiagnostic();
        Task<DiagnosticTestResult> RunQuickDiagnostic();
        void RegisterDiagnosticMethod(Func<StringBuilder, Task> method);
        bool RunningOnParallels();
    }

    internal enum HttpsProbeFailure
    {
        None,
        Timeout,
        Network,
        Cancelled,
        Unexpected
    }
}
