/*
 * Builds a plain-text health report of the running process and its machine, logs it, and returns
 * it with a pass flag and a summary line. RunFullDiagnostic and RunQuickDiagnostic each take a
 * single-slot semaphore and run a fixed sequence of private sections against one shared
 * StringBuilder. After those sections they run every delegate added through
 * RegisterDiagnosticMethod. Each private section catches its own exceptions, writes them into the
 * report and returns false, so one failing section marks the run unsuccessful without stopping the
 * later ones. Sections end with a divider from GetNextSectionDivider, which prints the
 * milliseconds since the previous divider using one stopwatch shared by the whole run.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.PC;

/// <summary>
/// Reads its inputs from the injected monitors, managers and services when a report is built.
/// Between runs it keeps no report state, only the stopwatch and the registered delegates.
/// </summary>
public class DiagnosticTool : IDiagnosticTool
{
    private readonly ILogger _logger;
    private readonly TimeHelper _timeHelper;
    private readonly OnlineMonitor _onlineMonitor;
    private readonly SubWay _subWay;
    private readonly SWFunnel _sWFunnel;
    private readonly IBufferManager _bufferManager;
    private readonly ConnectivityMonitor _conncectivityMonitor;
    private readonly ExecutionAlgoManager _executionAlgoManager;
    private readonly BosSocketTracker _bosSocketTracker;
    private readonly IAppVersionProvider _appVersionProvider;
    private readonly ISystemService _systemService;
    private readonly PCHealthMonitor _pcHealthMonitor;
    private readonly IFilePathService _filePathService;
    private readonly SleepHelper _sleepHelper;

    /// <summary>
    /// One permit is shared by both run methods, so a full run and a quick run can never overlap.
    /// Because WaitAsync(0) does not wait, a second caller is turned away at once instead of being
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _singleRunnerSemaphore = new(1, 1);
    /// <summary>
    /// Timing source for the section dividers. It is restarted at the start of each run and by
    /// every divider, and stopped when the run ends.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();

    /// <summary>
    /// Extra report sections supplied from outside. Both run methods await them one after another,
    /// in insertion order, after all the built-in sections.
    /// </summary>
    private readonly List<Func<StringBuilder, Task>> _registeredDiagnosticMethods = [];

    /// <summary>
    /// Stores each dependency as given and checks none of them for null, so a missing service only
    /// surfaces later as an exception where it is first used.
    /// </summary>
    public DiagnosticTool(ILogger logger
        , TimeHelper timeHelper
        , OnlineMonitor onlineMonitor
        , SubWay subWay
        , SWFunnel sWFunnel
        , PCHealthMonitor pCHealthMonitor
        , IBufferManager bufferManager
        , ConnectivityMonitor connectivityMonitor
        , ExecutionAlgoManager executionAlgoManager
        , BosSocketTracker bosSocketTracker
        , IAppVersionProvider appVersionProvider
        , ISystemService systemService
        , IFilePathService filePathService
        , SleepHelper sleepHelper)
    {
        _logger = logger;
        _timeHelper = timeHelper;
        _onlineMonitor = onlineMonitor;
        _subWay = subWay;
        _sWFunnel = sWFunnel;
        _bufferManager = bufferManager;
        _conncectivityMonitor = connectivityMonitor;
        _executionAlgoManager = executionAlgoManager;
        _bosSocketTracker = bosSocketTracker;
        _appVersionProvider = appVersionProvider;
        _systemService = systemService;
        _pcHealthMonitor = pCHealthMonitor;
        _filePathService = filePathService;
        _sleepHelper = sleepHelper;
    }

    /// <summary>
    /// Produces the separator line and restarts the clock, so each divider reports the time spent
    /// since the previous one. Example: with 1234 ms elapsed it returns "======" + "  1234" + "ms
    /// ===...", the count left-padded to six characters so that dividers line up.
    /// </summary>
    private string GetNextSectionDivider()
    {
        var stopWatchMilliseconds = _stopwatch.ElapsedMilliseconds;
        string ms = stopWatchMilliseconds.ToString().PadLeft(6);

        _stopwatch.Restart();
        return "======" + ms + "ms ===================================================================================================================================================================";
    }

    /// <summary>
    /// Runs all twelve built-in sections in a fixed order, then the registered delegates, and
    /// returns the combined report. IsSuccessful is true only when every section and every delegate
    /// completed without reporting a failure.
    /// </summary>
    public async Task<DiagnosticTestResult> RunFullDiagnostic()
    {
        // WaitAsync(0) returns false immediately when another run holds the permit. This branch
        // returns before the try block, so the finally never releases a permit this call did not
        // take.
        if (!await _singleRunnerSemaphore.WaitAsync(0))
        {
            string errorMessage = "There is already another diagnostic test running - not going to start one more.";
            await _logger.Info(errorMessage);
            return new DiagnosticTestResult { Feedback = errorMessage, IsSuccessful = false };
        }

        try
        {
            // The restart makes the first divider measure only the header work, whatever the
            // stopwatch held from an earlier run.
            _stopwatch.Restart();
            var sb = new StringBuilder();
            DateTime startDateTimeUTC = SWDateTime.UTCNow;
            sb.AppendLine("Started Full Diagnostic test at " + startDateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC.");
            sb.AppendLine(GetNextSectionDivider());

            // Starts as true and is ANDed with each section result. The &= operator on bools does
            // not short-circuit, so every section still runs after an earlier one returns false.
            bool success = true;

            // Sections catch their own exceptions, so this outer handler is reached only when
            // something throws outside a section's own try block. When that happens, the remaining
            // built-in sections and all registered delegates are skipped.
            try
            {
                success &= DiagnoseEnvironmentInformation(sb);
                success &= DiagnoseResourcesAndUsageOverTime(sb);
                success &= await DiagnoseRuntimes(sb);
                success &= await DiagnoseTimeSettings(sb);
                success &= DiagnoseFilePermissionsToDisk(sb);
                success &= DiagnoseConnectivity(sb);
                success &= await GetGeneralLocationInfo(sb);
                success &= await DiagnoseAccountInfo(sb);
                success &= DiagnoseFunnelInfo(sb);
                success &= DiagnoseBufferInfo(sb);
                success &= DiagnoseBosSockets(sb);
                success &= DiagnoseMemoryUsageAndBreakdown(sb);

                sb.AppendLine("Running registered diagnostic methods...");
                sb.AppendLine();

                // Each delegate has its own handler, so one throwing delegate marks the run failed
                // while the rest still run. A divider follows every delegate, whether it threw or
                // not.
                foreach (var method in _registeredDiagnosticMethods)
                {
                    try
                    {
                        await method(sb);
                    }
                    catch (Exception exCaughtInner)
                    {
                        sb.AppendLine("Caught an exception whilst running registered diagnostic method.");
                        sb.AppendLine("ex.ToString(): " + exCaughtInner.ToString());
                        success = false;
                    }
                    sb.AppendLine(GetNextSectionDivider());
                }

                sb.AppendLine("Finished running registered diagnostic methods.");
            }
            catch (Exception exCaught)
            {
                sb.AppendLine("Caught an exception whilst running diagnostic method.");
                sb.AppendLine("ex.ToString(): " + exCaught.ToString());
                success = false;
            }

            // The summary gives pass or fail together with the start and finish times, both in UTC
            // with millisecond precision.
            string feedback = success ? "Successfully completed full diagnostic test" : "Could not successfully complete full diagnostic test";
            feedback += " that was started at " + startDateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC. The UTC time now is " + SWDateTime.UTCNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string fullDiagnoseReport = sb.ToString();

            // The summary and the full report are logged as two separate entries before the result
            // is returned.
            await _logger.Info(feedback + ". The information from the test is below.");
            await _logger.Info(fullDiagnoseReport);

            return new DiagnosticTestResult
            {
                DiagnosticTest = fullDiagnoseReport,
                Feedback = feedback,
                IsSuccessful = success
            };
        }
        finally
        {
            // Because the clock is stopped and the permit released in finally, the next run can
            // still start even if logging or report assembly throws.
            _stopwatch.Stop();
            _singleRunnerSemaphore.Release();
        }
    }

    /// <summary>
    /// A lighter run that skips the environment, runtime, time, file permission, connectivity and
    /// location sections, but runs the same registered delegates. The start time goes straight to
    /// the log instead of into the report header.
    /// </summary>
    public async Task<DiagnosticTestResult> RunQuickDiagnostic()
    {
        if (!await _singleRunnerSemaphore.WaitAsync(0))
        {
            string message = "There is already another diagnostic test running - not going to start one more.";
            await _logger.Info(message);
            return new DiagnosticTestResult { Feedback = message, IsSuccessful = false };
        }

        try
        {
            _stopwatch.Restart();
            DateTime startDateTimeUTC = SWDateTime.UTCNow;
            await _logger.Info("Started Quick Diagnostic test at " + startDateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC.");

            var sb = new StringBuilder();
            // The report opens with a divider whose millisecond count covers the start-log call
            // made after the restart.
            sb.AppendLine(GetNextSectionDivider());

            bool success = true;
            try
            {
                // Results are accumulated as in the full run: each one is ANDed in, and later
                // sections still run after a failure.
                success &= DiagnoseResourcesAndUsageOverTime(sb);
                success &= await DiagnoseAccountInfo(sb);
                success &= DiagnoseFunnelInfo(sb);
                success &= DiagnoseBufferInfo(sb);
                success &= DiagnoseBosSockets(sb);
                success &= DiagnoseMemoryUsageAndBreakdown(sb);

                sb.AppendLine("Running registered diagnostic methods");
                sb.AppendLine();

                // This is the same delegate loop as in the full run, so a registered delegate is
                // invoked by either type of run.
                foreach (var method in _registeredDiagnosticMethods)
                {
                    try
                    {
                        await method(sb);
                    }
                    catch (Exception exCaughtInner)
                    {
                        sb.AppendLine("Caught an exception whilst running registered diagnostic method.");
                        sb.AppendLine("ex.ToString(): " + exCaughtInner.ToString());
                        success = false;
                    }
                    sb.AppendLine(GetNextSectionDivider());
                }

                sb.AppendLine("Finished running registered diagnostic methods");
            }
            catch (Exception exCaught)
            {
                sb.AppendLine("Caught an exception whilst running diagnostic method.");
                sb.AppendLine("ex.ToString(): " + exCaught.ToString());
                success = false;
            }

            // The message is built after all sections and delegates have finished, so its "now"
            // time marks when the quick run ended.
            string message = success ? "Successfully completed quick diagnostic test" : "Could not successfully complete quick diagnostic test";
            message += " that was started at " + startDateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC. The UTC time now is " + SWDateTime.UTCNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string diagnosticTest = sb.ToString();

            await _logger.Info(message + ". The information from the test is below.");
            await _logger.Info(diagnosticTest);

            return new DiagnosticTestResult
            {
                DiagnosticTest = diagnosticTest,
                Feedback = message,
                IsSuccessful = success
            };
        }
        finally
        {
            _stopwatch.Stop();
            _singleRunnerSemaphore.Release();
        }
    }

    /// <summary>
    /// Appends without checking for duplicates, so a delegate added twice runs twice in every
    /// report. A delegate receives the shared report builder, and any exception it throws is caught
    /// and recorded by the run methods.
    /// </summary>
    public void RegisterDiagnosticMethod(Func<StringBuilder, Task> method)
    {
        _registeredDiagnosticMethods.Add(method);
    }
    /// <summary>
    /// Runs two probes on Windows and returns false at once on other systems. It reports true if an
    /// up, non-loopback-named network adapter has a matching vendor string in its description, or
    /// if either of two named vendor services is running.
    /// </summary>
    public bool RunningOnParallels()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        NetworkInterface[] networkInterface = NetworkInterface.GetAllNetworkInterfaces();

        // Adapters are examined only when the network is reported as available; otherwise the
        // service probe alone decides the result.
        if (NetworkInterface.GetIsNetworkAvailable())
        {
            foreach (NetworkInterface ni in networkInterface)
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    // The description is lower-cased before the match, so letter case is ignored.
                    // Adapters whose name contains the loopback pseudo-interface prefix are
                    // skipped.
                    if (!ni.Name.Contains("Loopback Pseudo-Interface ") && ni.Description.ToLower().Contains("parallels"))
                    {
                        return true;
                    }
                }
            }
        }

        // The service list is read only after the adapter scan has found no match.
        ServiceController[] services = ServiceController.GetServices();
        if (services.Where(s => s.Status == ServiceControllerStatus.Running).Any(s => s.ServiceName == "Parallels Tools Service")
            || services.Where(s => s.Status == ServiceControllerStatus.Running).Any(s => s.ServiceName == "Parallels Coherence Service"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes the app version, OS and runtime details, process start time and instance count, boot
    /// time, install directory and decimal separator. On Windows it adds processor and system WMI
    /// data, virtual-machine hints, and restarts that were likely triggered by updates.
    /// </summary>
    private bool DiagnoseEnvironmentInformation(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Diagnosing Environment Information...");

            sb.AppendLine("The app version number is: " + _appVersionProvider.GetCurrentVersionString());

            if (OperatingSystem.IsWindows())
            {
                sb.AppendLine("Operating system is Windows");
            }
            else if (OperatingSystem.IsMacOS())
            {
                sb.AppendLine("Operating system is Mac");
            }
            else if (OperatingSystem.IsLinux())
            {
                sb.AppendLine("Operating system is Linux");
            }
            else
            {
                sb.AppendLine("Diagnostic tool could not determine operating system");
            }

            sb.AppendLine("OS Version: " + Environment.OSVersion.ToString());
            sb.AppendLine($"OS Architecture: {RuntimeInformation.OSArchitecture}");
            sb.AppendLine("Is 64Bit Operating System: " + Environment.Is64BitOperatingSystem.ToString());
            sb.AppendLine("CLR Version: " + Environment.Version.ToString());
            sb.AppendLine($"Process Architecture: {RuntimeInformation.ProcessArchitecture}");

            var currentProcess = Process.GetCurrentProcess();
            string processName = currentProcess.ProcessName;
            sb.AppendLine("The name of the running process is " + processName);
            // The process start time comes in local time and is converted to UTC, so it can be
            // compared with the UTC clock below.
            DateTime processStartTime = currentProcess.StartTime;
            DateTime processStartTimeUTC = processStartTime.ToUniversalTime();
            sb.AppendLine("The process was started at " + processStartTimeUTC.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC.");

            // The cast truncates the hours. For example, 24.9 hours becomes 24 and gives no hint,
            // so the restart hint first appears at 25 whole hours.
            int hoursSince = (int)(SWDateTime.UTCNow - processStartTimeUTC).TotalHours;
            if (hoursSince > 24)
            {
                sb.AppendLine("It has been running for more than " + hoursSince.ToString() + " hours, please consider restarting the app when there is no trading activity / automations / algos / bots.");
            }

            // The count includes this process itself, so 1 is the normal case. Any higher count
            // triggers the per-process listing below.
            Process[] instancesOfApp = Process.GetProcessesByName(processName);
            int numberOfIntances = instancesOfApp.Length;

            sb.AppendLine("There are " + numberOfIntances.ToString() + " processe(s) running with that name.");
            if (numberOfIntances > 1)
            {
                sb.AppendLine("This user needs to kill all additional / unused Ixnoren processes. Leaving these open will consume rate limits. The simplest way is to reboot the PC.");
                foreach (var p in instancesOfApp)
                {
                    sb.AppendLine("Process with name " + p.ProcessName + " was started at " + p.StartTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC.");
                }
            }

            // Environment.TickCount (uptime in milliseconds) overflows past Int32.MaxValue after about 24.9 days,
            // so the 64-bit tick count is used.
            // https://learn.microsoft.com/en-us/dotnet/api/system.environment.tickcount?view=net-8.0
            DateTime lastRestartUTC = SWDateTime.UTCNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
            sb.AppendLine("Last restart: " + lastRestartUTC.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");

            string directory = Environment.CurrentDirectory.ToString();

            // Show the part of the path from AppData as that is a typical installation directory
            string displayDirectory = directory;
            // Example: "C:\Users\name\AppData\Local\App\bin" is shown as
            // "...\AppData\Local\App\bin" and called typical. The match is case-sensitive and uses
            // backslashes. Because the test is "> 0", a path without that segment keeps its full
            // text and is called not typical.
            int startPosAppData = directory.IndexOf("\\AppData\\Local\\");
            string appDataText = " which is not a typical installation directory.";
            if (startPosAppData > 0)
            {
                int lengthFromAppData = directory.Length - startPosAppData;
                displayDirectory = directory.Substring(startPosAppData, lengthFromAppData);
                displayDirectory = "..." + displayDirectory;
                appDataText = " which is a typical installation directory.";
            }

            sb.AppendLine("Current Directory: " + displayDirectory + appDataText);
            // The separator is read from the current culture, so it reflects the culture in effect
            // at report time, not the invariant one.
            sb.AppendLine("Currently, the decimal separator is set as: '" + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'");

            if (OperatingSystem.IsWindows())
            {
                string manufacturer = "";
                string model = "";
                string virtualizationEnabled = "";

#pragma warning disable CA1416 // Validate platform compatibility
                // From each processor instance, only these three property names are kept.
                List<string> preferredFields = new List<string> 
                { 
                    "Manufacturer",
                    "Model",
                    "VirtualizationFirmwareEnabled" 
                };

                var managementClass = new System.Management.ManagementClass("Win32_Processor");
                var winInstances = managementClass.GetInstances();
                var winProperties = managementClass.Properties;
                Dictionary<string, object> winPropertyMap = new Dictionary<string, object>();
                // Several processor instances yield the same property names. The first non-null
                // value is kept and later ones are reported as duplicates, because Dictionary.Add
                // would throw on a repeated key.
                foreach (var obj in winInstances)
                {
                    foreach (var prop in winProperties)
                    {
                        if (preferredFields.Contains(prop.Name))
                        {
                            var value = obj.Properties[prop.Name].Value;
                            if (value != null)
                            {
                                if (winPropertyMap.ContainsKey(prop.Name))
                                {
                                    sb.AppendLine("Looking at the Windows Management Instrumentation class, the DiagnosticTool encountered a duplicate key '" + prop.Name + "' with the value '" + prop.Value?.ToString() + "'.");
                                }
                                else
                                {
                                    winPropertyMap.Add(prop.Name, value);
                                }
                            }
                        }
                    }
                }

                // A property missing from WMI leaves its string empty, so the virtual machine
                // checks below simply do not match.
                // Manufacturer and model of the machine come from the computer system class, not
                // from the processor class.
                foreach (var system in new System.Management.ManagementClass("Win32_ComputerSystem").GetInstances())
                {
                    manufacturer = system["Manufacturer"]?.ToString() ?? "";
                    model = system["Model"]?.ToString() ?? "";
                    break;
                }
                // If the firmware flag is missing, virtualizationEnabled stays an empty string and
                // the report line shows nothing after the colon.
                if (winPropertyMap.ContainsKey("VirtualizationFirmwareEnabled"))
                {
                    virtualizationEnabled = winPropertyMap["VirtualizationFirmwareEnabled"].ToString();
                }

                sb.AppendLine("Manufacturer: " + manufacturer);
                sb.AppendLine("Model: " + model);
                sb.AppendLine("VirtualizationFirmwareEnabled: " + virtualizationEnabled);

                // The checks are independent and lower-cased, so more than one can fire for the
                // same machine. Each match adds its own clock warning.
                if (manufacturer.ToLower() == "microsoft corporation" && model.ToLower().Contains("virtual"))
                {
                    sb.AppendLine("Ixnoren seems to be running on a Microsoft virtual machine. Timing issues may be caused by mulitple operating systems adjusting the clock.");
                }

                if (manufacturer.ToLower().Contains("vmware"))
                {
                    sb.AppendLine("Ixnoren seems to be running on a VMWare virtual machine. Timing issues may be caused by mulitple operating systems adjusting the clock.");
                }

                if (model.ToLower().Contains("virtualbox"))
                {
                    sb.AppendLine("Ixnoren seems to be running on a VirtualBox virtual machine. Timing issues may be caused by mulitple operating systems adjusting the clock.");
                }

                if (manufacturer.ToLower().Contains("parallels"))
                {
                    sb.AppendLine("Ixnoren seems to be running on a parallels virtual machine. Timing issues may be caused by mulitple operating systems adjusting the clock.");
                }

                // The status line from the update schedule reader is written as returned, without
                // being inspected.
                var windowsUpdateResult = WindowsUpdateScheduleReader.GetWindowsUpdateSchedule();
                sb.AppendLine(windowsUpdateResult.Status);

                // The cap counts collected matches, not events read. The loop keeps reading older
                // events until it has 100 matches or the log runs out.
                int backMaxUpdateEvents = 100; // Only consider the first x events. Walk back until x events are collected.
                List<DateTime> windowsUpdateEventTimes = new();
                // ReverseDirection makes ReadEvent return the newest events first, so the cap
                // keeps the most recent matches. The query limits the System log to events with ID
                // 1074.
                using var restartLog = new EventLogReader(
                    new EventLogQuery("System", PathType.LogName, "*[System[(EventID=1074)]]")
                    {
                        ReverseDirection = true
                    }
                );

                EventRecord restartEvent;
                while ((restartEvent = restartLog.ReadEvent()) != null)
                {
                    using var _ = restartEvent; // Ensures Dispose is always called
                    if (windowsUpdateEventTimes.Count >= backMaxUpdateEvents)
                        break;

                    string desc;
                    try { desc = restartEvent.FormatDescription() ?? ""; }
                    catch { desc = ""; }

                    // An event with no creation time cannot be cross-matched, so it is skipped.
                    if (restartEvent.TimeCreated == null)
                    {
                        continue;
                    }

                    // The keyword tests ignore case. A description that fails to format becomes an
                    // empty string and so matches none of them.
                    if (desc.Contains("Windows Update", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("svchost.exe", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("restart the computer", StringComparison.OrdinalIgnoreCase) ||
                        (desc.Contains("System", StringComparison.OrdinalIgnoreCase) && desc.Contains("restart", StringComparison.OrdinalIgnoreCase)))
                    {
                        windowsUpdateEventTimes.Add(restartEvent.TimeCreated.Value);
                    }
                }

                // Read Windows Update Client Event Times
                List<DateTime> windowsUpdateClientTimes = new();
                // A second reader takes entries from the update client provider whose text
                // mentions restart or reboot. It also reads newest first and uses the same cap.
                using var updateClientLog = new EventLogReader(
                    new EventLogQuery("System", PathType.LogName, "*[System[Provider[@Name='Microsoft-Windows-WindowsUpdateClient']]]")
                    {
                        ReverseDirection = true
                    }
                );

                EventRecord updateClientEvent;
                while ((updateClientEvent = updateClientLog.ReadEvent()) != null)
                {
                    using var _ = updateClientEvent;
                    if (windowsUpdateClientTimes.Count >= backMaxUpdateEvents)
                        break;

                    string desc;
                    try { desc = updateClientEvent.FormatDescription() ?? ""; }
                    catch { desc = ""; }

                    if (updateClientEvent.TimeCreated == null)
                    {
                        continue;
                    }

                    if (desc.Contains("restart", StringComparison.OrdinalIgnoreCase) || desc.Contains("reboot", StringComparison.OrdinalIgnoreCase))
                    {
                        windowsUpdateClientTimes.Add(updateClientEvent.TimeCreated.Value);
                    }
                }

                // Cross-match: restart events within 15 minutes AFTER a Windows Update Client event are likely update-triggered.
                List<DateTime> updateLikeRestarts = new();
                foreach (var restart in windowsUpdateEventTimes)
                {
                    // Example: a client event at 10:00 matches restarts from 10:00 up to 10:14:59.
                    // A restart at exactly 10:15 does not match, because the upper bound is
                    // exclusive. A restart that matches several client events is still added only
                    // once.
                    if (windowsUpdateClientTimes.Any(clientTime => restart >= clientTime && restart < clientTime.AddMinutes(15)))
                    {
                        updateLikeRestarts.Add(restart);
                    }
                }

                // At most the ten newest matched restarts are printed, each converted to UTC.
                foreach (var lastUpdateTime in updateLikeRestarts.OrderByDescending(x => x).Take(10))
                {
                    sb.AppendLine("Likely Windows Update Restart Time: " + lastUpdateTime.ToUniversalTime().ToString("yyyy-MM-ddZHH:mm:ss"));
                }
            }

#pragma warning restore CA1416 // Validate platform compatibility

            // This probe is called on every OS but returns false off Windows. A machine that also
            // matched the manufacturer check above can get this warning twice.
            if (RunningOnParallels())
            {
                sb.AppendLine("Ixnoren seems to be running on a parallels virtual machine. Timing issues may be caused by mulitple operating systems adjusting the clock.");
            }

            // True means only that no exception escaped. Warnings about virtual machines or extra
            // instances do not fail the section.
            return true;
        }
        catch (Exception exCaught)
        {
            // An exception, for example from WMI or an event-log read, ends the section early with
            // whatever was already written, and the section returns false.
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            // The divider is written in finally, so it appears on both the success and the failure
            // path.
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Writes UI responsiveness, the processor count, the CPU and GC summary, and then each recent
    /// metric series from the health monitor.
    /// </summary>
    private bool DiagnoseResourcesAndUsageOverTime(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Diagnosing Resources and Usage...");

            // The metric is a decimal: exactly 1.0 prints True and any other value prints False.
            // No line is written when the metric has never been measured.
            decimal? isResponsiveMetric = _pcHealthMonitor.GetLatestPerformanceMetric("Ixnoren UI is responsive");
            if (isResponsiveMetric.HasValue)
            {
                sb.AppendLine("Ixnoren UI is responsive: " + (isResponsiveMetric.Value == 1.0m).ToString());
            }

            sb.AppendLine("Number of processors: " + Environment.ProcessorCount.ToString());

            // This is advice only; having fewer than 8 processors does not fail the section.
            if (Environment.ProcessorCount < 8)
            {
                // Useful for users to confirm they have sufficient processors when contacting support with market data issues
                sb.AppendLine("Ixnoren recommends having 8 or more processors during busy / volatile market periods. During quiet market periods, 2 processors are generally sufficient. CPU utilisation below will highlight insufficient processing capacity.");
            }

            sb.AppendLine();
            AppendCpuSummary(sb);

            // Each entry maps a metric name to its recent values, printed with "0.#". For example,
            // 12.34 prints "12.3" and 5 prints "5". Every value, including the last, is followed
            // by ", ". The five-minute window is stated only in the text; the values come as the
            // monitor returns them.
            var performanceMetricsOverTime = _pcHealthMonitor.GetPerformanceMetricsOverTime();
            foreach (var metric in performanceMetricsOverTime)
            {
                string metricValuesList = "";
                foreach (decimal metricValue in metric.Value)
                {
                    metricValuesList += metricValue.ToString("0.#") + ", ";
                }

                sb.AppendLine(metric.Key + " over the last 5 minutes: " + metricValuesList);
            }

            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Prints one aligned row for the latest value of each CPU and GC metric, then short warnings
    /// derived from three of those values.
    /// </summary>
    private void AppendCpuSummary(StringBuilder sb)
    {
        sb.AppendLine("CPU and GC over the latest 5 second interval (machine percentages are of all " + Environment.ProcessorCount.ToString() + " logical processors, thread percentages are of one core):");

        // Reports the latest value of a metric, and "n/a" when nothing has been measured yet.
        void reportMetric(string metricName, string unit, string? note = null)
        {
            // Example: 42.37 with unit "%" prints "42.4%", right-aligned in 10 characters after
            // the name padded to 55. A null value prints "n/a", and an optional note follows after
            // two spaces.
            decimal? latestValue = _pcHealthMonitor.GetLatestPerformanceMetric(metricName);
            string valueString = latestValue.HasValue ? latestValue.Value.ToString("0.0") + unit : "n/a";
            sb.AppendLine("    " + metricName.PadRight(55) + valueString.PadLeft(10) + (note == null ? "" : "  " + note));
        }

        // OS thread ids of Ixnoren's named threads.
        long? uiThreadId = _pcHealthMonitor.GetMonitoredThreadId("CPU (f): UI thread % of one core");
        // Thread ids are looked up under the same names as their metrics. When the render and UI
        // lookups return the same id, the render row says so.
        long? renderThreadId = _pcHealthMonitor.GetMonitoredThreadId("CPU (g): Render thread % of one core");

        reportMetric("CPU (a): Machine % CPU Utilisation", "%");
        reportMetric("CPU (b): Other processes % CPU Utilisation", "%");
        reportMetric("CPU (c) Ixnoren % CPU Utilisation", "%");
        reportMetric("CPU (d): Ixnoren % of its CPU time spent in kernel", "%");
        // The hypervisor-steal row is added only on Linux, so the number of rows depends on the
        // OS.
        if (OperatingSystem.IsLinux())
        {
            reportMetric("CPU (e): Machine % CPU stolen by hypervisor", "%");
        }
        reportMetric("CPU (f): UI thread % of one core", "%", uiThreadId.HasValue ? "(OS thread id " + uiThreadId.ToString() + ")" : "(UI thread not registered)");
        reportMetric("CPU (g): Render thread % of one core", "%", renderThreadId.HasValue ? "(OS thread id " + renderThreadId.ToString() + (renderThreadId == uiThreadId ? ", same thread as the UI thread" : "") + ")" : "(render thread not registered)");
        reportMetric("GC (a): % of time paused for GC", "%");
        // Where NamedThreadCpuTracker is unsupported, the row is still printed, with a
        // not-supported note after it.
        reportMetric("GC (b): Background GC threads % of one core", "%", NamedThreadCpuTracker.IsSupported ? null : "(not supported on this OS)");
        reportMetric("GC (c): Allocation rate in Mb/s", "");

        // Plain-language takeaways
        if (_pcHealthMonitor.GetLatestPerformanceMetric("CPU (f): UI thread % of one core") >= 80m)
        {
            sb.AppendLine("The UI thread is close to saturating a core - the UI will feel sluggish regardless of how many processors the PC has.");
        }

        // These comparisons use lifted decimal? operators, so an unmeasured metric compares false
        // and gives no warning. The thresholds are 80% of one core for the UI thread, 50% of the
        // machine for other processes, and 20% of time paused for GC.
        if (_pcHealthMonitor.GetLatestPerformanceMetric("CPU (b): Other processes % CPU Utilisation") >= 50m)
        {
            sb.AppendLine("Other processes are using a large share of the machine's CPU, which may starve Ixnoren.");
        }

        if (_pcHealthMonitor.GetLatestPerformanceMetric("GC (a): % of time paused for GC") >= 20m)
        {
            sb.AppendLine("Ixnoren spent a significant share of the latest interval paused for garbage collection.");
        }

        // The blank line separates the summary rows from the time series that follow.
        sb.AppendLine();
    }

    /// <summary>
    /// Reports the power source and the sleep setting from the sleep helper. Both are three-way
    /// answers, and an undetermined answer is written as text rather than treated as a failure.
    /// </summary>
    private async Task<bool> DiagnoseRuntimes(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Diagnosing Runtime environments...");

            var computerSleepInfo = await _sleepHelper.ComputerIsSetToSleep();
            if (computerSleepInfo.ACLineStatus == ACLineStatus.Online)
            {
                sb.AppendLine("PC is running on AC power.");
            }
            else if (computerSleepInfo.ACLineStatus == ACLineStatus.Offline)
            {
                sb.AppendLine("PC is not running on AC power, it likely running on battery.");
            }
            else
            {
                sb.AppendLine("Unable to determine whether PC is running on AC power or not.");
            }

            if (!computerSleepInfo.ComputerIsSetToSleep.HasValue)
            {
                sb.AppendLine("Unable to determine whether PC is set to sleep.");
            }
            else if (!computerSleepInfo.ComputerIsSetToSleep.Value)
            {
                sb.AppendLine("PC is set to never go to sleep.");
            }
            else if (computerSleepInfo.ComputerIsSetToSleep.Value)
            {
                // SleepAfterSeconds is printed exactly as the helper returned it, with no unit
                // conversion.
                sb.AppendLine("PC is set to go to sleep after " + computerSleepInfo.SleepAfterSeconds + " seconds of inactivity.");
            }

            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Writes the culture's date format and comparisons against reference time sources. On Windows
    /// it then adds three clock-related registry settings.
    /// </summary>
    private async Task<bool> DiagnoseTimeSettings(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Diagnosing Time Information...");
            sb.AppendLine("DateTimeFormat " + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ToString() + ".");

            // This inner handler means a failure to fetch reference times adds one line but leaves
            // the section successful.
            try
            {
                var clockStatus = await _timeHelper.GetSWOracleTime();
                // Only constituents marked Valid are printed. Each line shows the server and PC
                // clock times in UTC and the millisecond delta the source reported.
                var sources = clockStatus.Constituents.Where(x => x.Valid);
                foreach (var source in sources)
                {
                    string logLine = source.Source.PadRight(27);
                    logLine += "ServerUTC: " + source.ServerTimeUTC!.Value.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    logLine += " PCClockUTC: " + source.PCClockTimeUTC!.Value.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    logLine += " Difference: " + source.TimestampDeltaMilliseconds.ToString() + " ms";
                    sb.AppendLine(logLine);
                }
            }
            catch (Exception)
            {
                sb.AppendLine("Error retrieving UTC Timestamps.");
            }

            if (OperatingSystem.IsWindows())
            {
                bool windowsClockIsUTC = false;

#pragma warning disable CA1416 // Validate platform compatibility
                // RealTimeIsUniversal equal to "1" is reported as UTC. A missing key, a missing
                // value or any other value is reported as local time.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\TimeZoneInformation"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("RealTimeIsUniversal");
                        if (value != null)
                        {
                            if (value.ToString() == "1")
                            {
                                windowsClockIsUTC = true;
                            }
                        }
                    }
                }

                if (windowsClockIsUTC)
                {
                    sb.AppendLine("This machine is set to save time as UTC in the realtime clock on the motherboard.");
                }
                else
                {
                    sb.AppendLine("This machine is set to save time as local time in the realtime clock on the motherboard.");
                }

                bool? windowsSetTimeAuto = null;
                // Type "NTP" maps to true and "NoSync" maps to false. Any other value, or a
                // missing key or value, is reported as undetermined.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\W32Time\\Parameters"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("Type");
                        if (value != null)
                        {
                            if (value.ToString() == "NTP")
                            {
                                windowsSetTimeAuto = true;
                            }
                            else if (value.ToString() == "NoSync")
                            {
                                windowsSetTimeAuto = false;
                            }
                        }
                    }
                }

                if (!windowsSetTimeAuto.HasValue)
                {
                    sb.AppendLine("Cannot determine the Windows setting to 'Set time automatically'.");
                }
                else if (windowsSetTimeAuto.Value)
                {
                    sb.AppendLine("The Windows setting to 'Set time automatically' is set to true.");
                }
                else
                {
                    sb.AppendLine("The Windows setting to 'Set time automatically' is set to false.");
                }

                bool? windowsSetTimeZoneAuto = null;
                // The Start value "3" maps to true and "4" maps to false. Any other value, or a
                // missing key, is reported as undetermined.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\tzautoupdate"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("Start");
                        if (value != null)
                        {
                            if (value.ToString() == "3")
                            {
                                windowsSetTimeZoneAuto = true;
                            }
                            else if (value.ToString() == "4")
                            {
                                windowsSetTimeZoneAuto = false;
                            }
                        }
                    }
                }

                if (!windowsSetTimeZoneAuto.HasValue)
                {
                    sb.AppendLine("Cannot determine the Windows setting to 'Set time zone automatically'.");
                }
                else if (windowsSetTimeZoneAuto.Value)
                {
                    sb.AppendLine("The Windows setting to 'Set time zone automatically' is set to true.");
                }
                else
                {
                    sb.AppendLine("The Windows setting to 'Set time zone automatically' is set to false.");
                }

#pragma warning restore CA1416 // Validate platform compatibility
            }

            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Checks write access by creating and deleting a small file in the settings folder and in the
    /// log folder.
    /// </summary>
    private bool DiagnoseFilePermissionsToDisk(StringBuilder sb)
    {
        sb.AppendLine("Diagnosing File Permissions to disk...");

        try
        {
            List<string> directoriesToTest = new(2);
            directoriesToTest.Add(_filePathService.GetSettingsFolder());
            directoriesToTest.Add(_filePathService.GetLogFolderPath());

            foreach (var directoryToTest in directoriesToTest)
            {
                // Each folder has its own handler: a folder that cannot be written is reported
                // with its exception, yet the section still returns true. Only a failure while
                // building the folder list returns false.
                try
                {
                    string testWriteFile = Path.Combine(directoryToTest, "SWTestFile.txt");
                    // The fixed file name is overwritten if it already exists. If the write
                    // succeeds but Delete throws, the file stays behind and the folder is reported
                    // as a failure.
                    File.WriteAllText(testWriteFile, "This is a file to test write permissions.");
                    File.Delete(testWriteFile);
                    sb.AppendLine("Successfully wrote to and deleted a test file from " + directoryToTest);
                }
                catch (Exception exCaughtInner)
                {
                    sb.AppendLine("Unable to write and/or delete a test file in " + directoryToTest);
                    sb.AppendLine("Details on the problem - ex.ToString(): " + exCaughtInner.ToString());
                }
            }

            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Writes the online monitor status, internet health for each endpoint, and the latest
    /// traceroute as a table.
    /// </summary>
    private bool DiagnoseConnectivity(StringBuilder sb)
    {
        try
        {
            switch (_onlineMonitor.StatusAtLastCheck)
            {
                case OnlineStatus.Loading:
                    sb.AppendLine("Ixnoren's online monitor is still loading.");
                    break;
                case OnlineStatus.Online:
                    sb.AppendLine("Ixnoren's online monitor indicates that the PC is online.");
                    break;
                case OnlineStatus.Unstable:
                    sb.AppendLine("Ixnoren's online monitor indicates that the PC's internet connection is unstable. This can have a severe impact on algo trading. Please stabilise your internet connection.");
                    break;
                case OnlineStatus.Offline:
                    sb.AppendLine("Ixnoren's online monitor indicates that the PC is offline. This will have a severe impact on algo trading. Please fix your internet connection.");
                    break;
                default:
                    sb.AppendLine("Ixnoren's online monitor status is unknown.");
                    break;
            }

            sb.AppendLine("Internet Health Summary:");
            // Endpoints are sorted by packet loss from high to low. Entries with no packet-loss
            // value sort last, because null orders below any number.
            foreach (var health in _onlineMonitor.LatestInternetHealth.Values.OrderByDescending(x => x.PacketLoss))
            {
                string pl = "       ";
                // Values above 100 are clamped in place on the monitor's own object, then divided
                // by 100 for the percent format: 2.5 becomes 0.025 and prints "2.50%". Missing
                // loss prints blanks and missing jitter prints "-".
                if (health.PacketLoss.HasValue && health.PacketLoss > 100)
                {
                    health.PacketLoss = 100m;
                }
                if (health.PacketLoss.HasValue)
                {
                    decimal plDecimal = health.PacketLoss.Value / 100m;

                    pl = plDecimal.ToString("0.00%").PadRight(8);
                }

                string jitter = "-      ";
                if (health.Jitter.HasValue)
                {
                    decimal jitterDecimal = health.Jitter.Value;
                    jitter = jitterDecimal.ToString("0").PadRight(7);
                }

                string message = "EndPoint: " + health.EndPoint.PadRight(20, ' ') + "Packet Loss: " + pl + "Jitter: " + jitter + " AvgRoundTripTime: " + health.AvgRoundTripTime.ToString();
                sb.AppendLine(message);
            }

            // Only the last route returned is shown. An empty list gives null and the "not
            // completed" line.
            var route = _conncectivityMonitor.GetRoutes().LastOrDefault();
            if (route == null)
            {
                sb.AppendLine("No traceroute has completed yet.");
            }
            else
            {
                sb.AppendLine("Latest traceroute to " + _conncectivityMonitor.HostName);
                sb.AppendLine("StartDateTimeUTC: " + route.StartDateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine("EndDateTimeUTC:   " + route.EndDateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                string heading = "Hop Number".PadRight(12) + "Status".PadRight(14) + "IP Address".PadRight(17) + "Avg RoundtripTime".PadRight(19) + "Packet Loss".PadRight(13) + "Host Name";
                sb.AppendLine(heading);
                foreach (Hop h in route.Hops)
                {
                    string line = "";
                    line += h.Number.ToString().PadLeft(10) + "  ";
                    line += h.Status.ToString().PadRight(14);
                    line += h.IPAddress.ToString().PadRight(17);

                    if (h.AvgRoundtripTime.HasValue)
                    {
                        line += $"{h.AvgRoundtripTime:0.0}".PadLeft(17) + "  ";
                    }
                    else
                    {
                        line += "-".PadLeft(17) + "  ";
                    }

                    if (h.PacketLoss.HasValue)
                    {
                        // Hop loss is treated as a fraction and scaled by 100: 0.25 prints "25%".
                        // Math.Round rounds halves to even, so 0.125 prints "12%". Round-trip
                        // times print with one decimal.
                        line += (Math.Round(h.PacketLoss.Value * 100) + "%").PadLeft(11) + "  ";
                    }
                    else
                    {
                        line += "-".PadLeft(11) + "  ";
                    }

                    line += h.HostName;

                    sb.AppendLine(line);
                }
            }

            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Location lines are written only when the PC is online and the lookup succeeds. Otherwise a
    /// single explanatory line is written, and the section still counts as a success.
    /// </summary>
    private async Task<bool> GetGeneralLocationInfo(StringBuilder sb)
    {
        try
        {
            if (!_onlineMonitor.OnlineAtLastCheck)
            {
                sb.AppendLine("Ixnoren is not online so can't check general location info.");
            }
            else
            {
                // Of the lookup result, only the city, region, country and time zone are written.
                var generalLocationInfo = await _systemService.GetCurrentIP();
                if (!generalLocationInfo.Successful)
                {
                    sb.AppendLine("General location info could not be retrieved.");
                }
                else
                {
                    // IMPORTANT: Update the privacy policy if any new data is made available in the log
                    sb.AppendLine("General location Information...");
                    sb.AppendLine($"    City: {generalLocationInfo.City}");
                    sb.AppendLine($"    Region: {generalLocationInfo.Region}");
                    sb.AppendLine($"    Country: {generalLocationInfo.Country}");
                    sb.AppendLine($"    Timezone: {generalLocationInfo.Timezone}");
                }
            }

            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Writes account counts, session algo counts and live accounts per exchange, then a rate-limit
    /// table for each live exchange.
    /// </summary>
    private async Task<bool> DiagnoseAccountInfo(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Account information...");
            var allAccounts = _subWay.GetLoadedSWExchangesBase();
            sb.AppendLine("Ixnoren has " + allAccounts.Count().ToString() + " accounts loaded. When a large number of accounts are loaded, rate limit consumption will be high.");
            // Testnet accounts are counted by ExchangeSite.Test. Accounts on any site other than
            // Test or Live appear only in the total, in neither this line nor the live grouping.
            int testnetCount = allAccounts.Where(x => x.SWExchangeInfo.KeyDTO.Site == ExchangeSite.Test).Count();
            sb.AppendLine(testnetCount.ToString() + " are testnet accounts.");

            var sessionAlgoNames = _executionAlgoManager.GetSessionAlgos();
            // Grouping by AlgoName turns, for example, three algos named A and one named B into
            // two lines: 3 A and 1 B.
            var sessionAlgos = sessionAlgoNames.GroupBy(x => x.GetAlgoInfo().AlgoName).Select(group => group.ToList()).ToList();
            sb.AppendLine("Ixnoren has " + sessionAlgoNames.Count().ToString() + " session algos in state. Count by type below if any:");
            foreach (var sa in sessionAlgos)
            {
                sb.AppendLine("\t Ixnoren has " + sa.Count().ToString() + " " + sa.FirstOrDefault().GetAlgoInfo().AlgoName + " algos in state.");
            }

            var liveAccounts = allAccounts.Where(x => x.SWExchangeInfo.KeyDTO.Site == ExchangeSite.Live);
            var grouped = liveAccounts.GroupBy(x => x.SWExchangeInfo.KeyDTO.ExchangeName).ToList();
            foreach (var g in grouped)
            {
                sb.AppendLine("Exchange " + g.Key.ToString() + " Live: " + g.Count().ToString() + " accounts loaded.");
            }
            // This section has no finally, so it writes its own dividers: one after this summary,
            // one after each exchange's table, and one in the catch.
            sb.AppendLine(GetNextSectionDivider());

            for (int exchangeCounter = 0; exchangeCounter < grouped.Count; exchangeCounter++)
            {
                var group = grouped[exchangeCounter];
                // The first loaded account of each exchange supplies the sync context. A null
                // anywhere along the chain skips that exchange with a note and no divider.
                var syncContext = group?.FirstOrDefault()?.PrivateExchange?.MarketDataProviderBase?.Requestor?.SyncContext;
                if (syncContext is null)
                {
                    sb.AppendLine("Could not obtain SyncContext on an exchange for exchange " + grouped[exchangeCounter]?.FirstOrDefault()?.SWExchangeInfo.KeyDTO.ExchangeName + "- account load likely failed.");
                    continue;
                }

                // A null snapshot list is treated as empty, so that exchange prints only its
                // divider.
                var dirtyRateLimits = await syncContext.GetDirtyRateLimitSnapshots() ?? new List<RateLimitSnapshotDTO>();
                var rateLimitOrder = dirtyRateLimits
                    .OrderBy(s => s.Scope)
                    .ThenBy(s => s.ScopeId)
                    .ThenBy(s => s.RequestorId)
                    .ThenBy(x => x.Topic)
                    .ToList();
                // Snapshots are grouped by scope and scope id. K# is the zero-based group index,
                // so rows sharing a K# share a scope and scope id, ordered by requestor and then
                // topic.
                var groups = rateLimitOrder.GroupBy(x => (x.Scope, x.ScopeId)).ToList();

                for (int i = 0; i < groups.Count; i++)
                {
                    foreach (var rateLimit in groups[i].OrderBy(s => s.RequestorId).ThenBy(x => x.Topic))
                    {
                        // In the format items, negative widths left-align and positive widths
                        // right-align, so the columns line up while values fit those widths.
                        sb.AppendLine($"ExchangeName: " +
                            $"{rateLimit.ExchangeName,-10}" +
                            $", K#: {i,2}" +
                            $", RequestorId: {rateLimit.RequestorId,-20}" +
                            $", Scope:{rateLimit.Scope,7}" +
                            $", TimeStampUTC: {rateLimit.TimeStampUTC,19}" +
                            $", Limit: {rateLimit.Limit,7}" +
                            $", Used: {rateLimit.Used,7}" +
                            $", Avail: {rateLimit.Available,7}" +
                            $", Queued: {rateLimit.NumberOfMessagesInQueue,7}" +
                            $", {rateLimit.Topic,-30}");
                    }
                }
                sb.AppendLine(GetNextSectionDivider());
            }

            return true;
        }
        catch (Exception exCaught)
        {
            // An exception while handling one exchange skips all the exchanges after it and
            // returns false.
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            sb.AppendLine(GetNextSectionDivider());
            return false;
        }
    }

    /// <summary>
    /// Reports how many balances, positions, orders, fills and exposures the funnel holds, and
    /// times one pass over each list.
    /// </summary>
    private bool DiagnoseFunnelInfo(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Funnel Information...");

            // Each getter returns batches, and SelectMany flattens their AddedOrUpdated lists, so
            // the counts are of items, not batches.
            List<SWBalanceDTO> balances = _sWFunnel.GetBalances().SelectMany(b => b.AddedOrUpdated).ToList();
            sb.AppendLine("There are " + balances.Count.ToString() + " SWBalances in memory.");
            // Timings use ElapsedMilliseconds, so a pass that takes under one millisecond prints
            // 0.
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            string foo = "";
            foreach (var balance in balances)
            {
                foo = balance.BaseCurrency;
            }            
            stopWatch.Stop();
            sb.AppendLine("It took " + stopWatch.ElapsedMilliseconds.ToString() + " milliseconds to iterate this list.");

            List<SWPositionDTO> positions = _sWFunnel.GetPositions().SelectMany(p => p.AddedOrUpdated).ToList();
            sb.AppendLine("There are " + positions.Count().ToString() + " SWPositions in memory.");
            stopWatch.Restart();
            foo = "";
            foreach (var position in positions)
            {
                foo = position.SymbolSW;
            }
            stopWatch.Stop();
            sb.AppendLine("It took " + stopWatch.ElapsedMilliseconds.ToString() + " milliseconds to iterate this list.");

            // For orders, the timer also covers fetching and flattening the list, which is
            // reported on its own line before the iteration time.
            stopWatch.Restart();
            List<SWOrderDTO> orders = _sWFunnel.GetOrders().SelectMany(o => o.AddedOrUpdated).ToList();
            stopWatch.Stop();
            sb.AppendLine("There are " + orders.Count.ToString() + " SWOrders in memory.");
            sb.AppendLine("It took " + stopWatch.ElapsedMilliseconds.ToString() + " milliseconds to obtain this list. ");

            stopWatch.Restart();
            foo = "";
            foreach (var order in orders)
            {
                foo = order.SymbolSW;
            }
            stopWatch.Stop();
            // The trailing expression adds a single space when the last order's symbol contains
            // "U", and nothing otherwise.
            sb.AppendLine("It took " + stopWatch.ElapsedMilliseconds.ToString() + " milliseconds to iterate this list." + (foo.Contains("U") ? " " : ""));

            List<SWFillDTO> fills = _sWFunnel.GetFills().SelectMany(f => f.AddedOrUpdated).ToList();
            sb.AppendLine("There are " + fills.Count.ToString() + " SWFills in memory.");
            stopWatch.Restart();
            foo = "";
            foreach (var fill in fills)
            {
                foo = fill.SymbolSW;
            }
            stopWatch.Stop();
            sb.AppendLine("It took " + stopWatch.ElapsedMilliseconds.ToString() + " milliseconds to iterate this list. Note fills are only sent as they happen, not all at once.");

            // Exposures come back as a flat list, so no flattening is needed.
            List<SWExposureDTO> exposures = _sWFunnel.GetExposures();
            sb.AppendLine("There are " + exposures.Count.ToString() + " SWExposures in memory.");
            stopWatch.Restart();
            foo = "";
            foreach (var exposure in exposures)
            {
                foo = exposure.SymbolSW;
            }
            stopWatch.Stop();
            sb.AppendLine("It took " + stopWatch.ElapsedMilliseconds.ToString() + " milliseconds to iterate this list.");

            // This is the funnel's own count of completed orders with no fills that it has
            // removed; it is printed as returned.
            int cancelledOrdersRemovedCount = _sWFunnel.GetRemovedCompletedOrdersCount();
            sb.AppendLine("There are " + cancelledOrdersRemovedCount.ToString() + " completed unfilled orders that have been removed.");

            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }

    }

    private bool DiagnoseBufferInfo(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Internal Buffer information...");
            // Each summary string from the buffer manager is written as its own line, unchanged.
            var bufferStrings = _bufferManager.GetBufferSummaryForDiagnosticTest();
            foreach (var buffer in bufferStrings)
            {
                sb.AppendLine(buffer);
            }

            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    private bool DiagnoseBosSockets(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("BosSocket Subscriptions...");
#pragma warning disable CS0618
            _bosSocketTracker.AppendBosSocketSubscriptionInfo(sb);
#pragma warning restore CS0618
            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Reports process memory counters in megabytes, then the loaded modules and the largest ones
    /// that together make up 80% of module memory.
    /// </summary>
    private bool DiagnoseMemoryUsageAndBreakdown(StringBuilder sb)
    {
        try
        {
            Process currentProcess = Process.GetCurrentProcess();

            sb.AppendLine("Memory information...");
            sb.AppendLine();

            // Example: 524,288,000 bytes divided by 1,048,576 gives 500.00 MB with the F2 format.
            double bytesToMegabytes = 1024 * 1024;
            sb.AppendLine("Working Set: the amount of physical RAM currently allocated to the process.");
            sb.AppendLine($"    - {(currentProcess.WorkingSet64 / bytesToMegabytes):F2} MB.");
            sb.AppendLine("Private Memory: the total memory allocated by the process that cannot be shared with other processes (might be managed, unmanaged, paged out).");
            sb.AppendLine($"    - {(currentProcess.PrivateMemorySize64 / bytesToMegabytes):F2} MB.");
            sb.AppendLine("Pageable Memory: the amount of virtual memory allocated by the process that can be written to the disk (paged) when not in use.");
            sb.AppendLine($"    - {(currentProcess.PagedMemorySize64 / bytesToMegabytes):F2} MB.");
            sb.AppendLine("Pageable System Memory: the amount of memory allocated by the operating system for the process that can be paged to disk.");
            sb.AppendLine($"    - {(currentProcess.PagedSystemMemorySize64 / bytesToMegabytes):F2} MB.");
            sb.AppendLine("Non-pageable System Memory: the amount of memory allocated by the operating system for the process that cannot be paged to disk.");
            sb.AppendLine($"    - {(currentProcess.NonpagedSystemMemorySize64 / bytesToMegabytes):F2} MB.");
            sb.AppendLine("Peak Working Set: the maximum amount of physical memory that the process has used at any point in time.");
            sb.AppendLine($"    - {(currentProcess.PeakWorkingSet64 / bytesToMegabytes):F2} MB.");
            sb.AppendLine("Peak Pageable Memory: the maximum amount of pageable virtual memory that the process has used at any point in time.");
            sb.AppendLine($"    - {(currentProcess.PeakPagedMemorySize64 / bytesToMegabytes):F2} MB.");

            // The modules are copied into an array so they can be summed once and then sorted.
            int moduleCount = currentProcess.Modules.Count;
            ProcessModule[] modules = new ProcessModule[moduleCount];
            currentProcess.Modules.CopyTo(modules, 0);
            double modulesMemory = modules.Select(m => m.ModuleMemorySize).Sum() / bytesToMegabytes;
            sb.AppendLine("Loaded Modules: dynamic link libraries (DLLs) and executable files (EXEs) that have been loaded into the address space of the process.");
            sb.AppendLine($"    - Count: {moduleCount}, Size: {modulesMemory:F2} MB.");
            sb.AppendLine();

            sb.AppendLine("Modules that account for 80% of loaded module memory allocation (MB):");
            sb.AppendLine();
            int itemCounter = 0;
            double modulesMemoryRunningTotal = 0;
            // Largest first, stopping once the running total reaches 80% of the total. With sizes
            // of 10, 5, 3 and 2 MB (total 20), the loop stops after the 3 MB module, because 18 is
            // at least 16, so three modules print. A newline follows every sixth entry.
            foreach (var module in modules.OrderByDescending(m => m.ModuleMemorySize))
            {
                sb.Append($"{module.ModuleName} ({module.ModuleMemorySize / bytesToMegabytes:F1}),"
                    + ((++itemCounter % 6 == 0) ? "\n" : " "));
                modulesMemoryRunningTotal += module.ModuleMemorySize / bytesToMegabytes;
                if (modulesMemoryRunningTotal >= 0.8 * modulesMemory)
                {
                    break;
                }
            }
            // The "\n" plus AppendLine ends the last module line and leaves a blank line before
            // the divider.
            sb.AppendLine("\n");
            return true;
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Caught an exception whilst running diagnostic tool.");
            sb.AppendLine("ex.ToString(): " + exCaught.ToString());
            return false;
        }
        finally
        {
            sb.AppendLine(GetNextSectionDivider());
        }
    }

    /// <summary>
    /// Public, with the same signature as a registered delegate, and it hands the work to
    /// HeapAnalyzer. The divider is written only on success; on failure a message is written
    /// instead and no exception leaves the method.
    /// </summary>
    public async Task DiagnoseHeapMemory(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Diagnosing Heap Memory Information...");
            sb.AppendLine();

            await HeapAnalyzer.AnalyzeHeap(sb);

            sb.AppendLine(GetNextSectionDivider());
        }
        catch (Exception exCaught)
        {
            sb.AppendLine("Unable to diagnose Heap Memory.");
            sb.AppendLine("Details on the problem - ex.ToString(): " + exCaught.ToString());
        }
    }

    public async Task DiagnoseRuntimeMetrics(StringBuilder sb)
    {
        try
        {
            sb.AppendLine("Diagnosing System.Runtime Trace Metrics...");
            // A SystemMetricsLogger is created around the logger for this one recording and
            // disposed by the using block before the divider is written.
            using (var metricsLogger = new SystemMetricsLogger(_logger))
            {
                await metricsLogger.RecordRuntimeEvents(sb);
            }
            sb.AppendLine(GetNextSectionDivider());
        }
        catch (Exception exCaught)
        {
            // On failure only the message and the exception text are written; there is no divider
            // and no exception is passed to the caller.
            sb.AppendLine("Unable to diagnose Runtime Metrics.");
            sb.AppendLine("Details on the problem - ex.ToString(): " + exCaught.ToString());
        }
    }
}
