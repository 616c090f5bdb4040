/*
 * Builds one status snapshot on demand. It uses the health monitor's latest CPU and memory
 * samples, the loaded exchange accounts and their positions, and the session's execution algos. A
 * sample that is missing leaves both its value and its sample time null.
 */
using System.Linq;
using System.Reflection;
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.PC;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.System;

namespace MITEVEX.Engine.NewDelhi
{
    /// <summary>Captures this node's resource usage, loaded accounts, open positions and running algos.</summary>
    public sealed class NewDelhiStatusSource
    {
        private PCHealthMonitor _monitor;
        private Exchanges.SubWay _subWay;
        private ExecutionAlgoManager _algos;

        public NewDelhiStatusSource(PCHealthMonitor monitor, Exchanges.SubWay subWay, ExecutionAlgoManager algos)
            => (_monitor, _subWay, _algos) = (monitor, subWay, algos);

        public NewDelhiStatusSnapshot Capture()
        {
            var accounts = _subWay.GetLoadedSWExchangesBase();
            // Samples are looked up by exact name, so a name the monitor doesn't record yields
            // null fields rather than an error.
            var cpu = _monitor.GetLatestPerformanceSample("CPU (c) Ixnoren % CPU Utilisation");
            var memory = _monitor.GetLatestPerformanceSample("Memory (a): Total usage in Mb (from WorkingSet64)");
            var serverCpu = _monitor.GetLatestPerformanceSample("CPU (a): Machine % CPU Utilisation");
            var entryAssembly = Assembly.GetEntryAssembly();
            // The informational version is preferred, with the assembly version as fallback, and
            // both are null without an entry assembly. OpenPositions counts only positions with a
            // nonzero exchange quantity: accounts holding 3 and 1 such positions give 4.
            return new NewDelhiStatusSnapshot
            {
                NewDelhiId = EngineStatics.NodeId,
                CapturedAtUtc = SWDateTime.UTCNow,
                BinaryVersion = entryAssembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? entryAssembly?.GetName().Version?.ToString(),
                ProcessCpuPercent = cpu?.Value,
                CpuSampledAtUtc = cpu?.DateTimeUtc,
                WorkingSetMiB = memory?.Value,
                MemorySampledAtUtc = memory?.DateTimeUtc,
                ServerCpuPercent = serverCpu?.Value,
                ServerCpuSampledAtUtc = serverCpu?.DateTimeUtc,
                LoadedAccounts = accounts.Count,
                OpenPositions = accounts.Sum(account => account.GetPositions().Count(position => position.QuantityExchange != 0m)),
                RunningAlgos = _algos.GetSessionAlgos().Count(algo => algo.GetAlgoInfo().State is MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Running)
            };
        }
    }
}
