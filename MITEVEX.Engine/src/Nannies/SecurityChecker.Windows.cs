/*
 * Gathers Windows security readings: pending security and critical OS updates, whether any
 * firewall is active, the count of failed logon events, and the password state of the local
 * account for the current user. Each public method works on its own and catches its own
 * exceptions. Each turns a failure into a fallback value (null, an empty list, 0, false or true,
 * depending on the method), mostly logging it through the injected logger. PendingOSUpdates runs
 * only when the online monitor last saw the machine online. FirewallEnabled combines
 * IsWindowsFirewallEnabled with a WMI count of registered firewall products, and stops asking WMI
 * after three failures in a row.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using DirectoryServices = System.DirectoryServices.AccountManagement;
using static System.Environment;

namespace MITEVEX.Engine.Nannies
{
    public class SecurityChecker
    {
        private readonly MITEVEX.Models.Interfaces.ILogger _logger;
        private readonly MITEVEX.Utilities.OnlineMonitor _onlineMonitor;

        /// <summary>
        /// Maps readable update category names to the identifiers that the update search query
        /// matches on. Only the SecurityUpdates and CriticalUpdates entries are read in this class.
        /// </summary>
        private static readonly Dictionary<string, string> _categoryIDs = new()
        {
            { "Application",       "5C9376AB-8CE6-464A-B136-22113DD69801" },
            { "Connectors",        "434DE588-ED14-48F5-8EED-A15E09A991F6" },
            { "CriticalUpdates",   "E6CF1350-C01B-414D-A61F-263D14D133B4" },
            { "DefinitionUpdates", "E0789628-CE08-4437-BE74-2495B842F43B" },
            { "DeveloperKits",     "E140075D-8433-45C3-AD87-E72345B36078" },
            { "Drivers",           "EBFC1FC5-71A4-4F7B-9ACA-3B9A503104A0" },
            { "FeaturePacks",      "B54E7D24-7ADD-428F-8B75-90A396FA584F" },
            { "Guidance",          "9511D615-35B2-47BB-927F-F73D8E9260BB" },
            { "SecurityUpdates",   "0FA1201D-4330-4FA8-8AE9-B877473B6441" },
            { "ServicePacks",      "68C5B0A3-D1A6-4553-AE49-01D3A7827828" },
            { "Tools",             "B4832BD8-E735-4761-8DAF-37F882276DAB" },
            { "UpdateRollups",     "28BC880E-0592-4CBF-8F95-C79B17911D5F" },
            { "Updates",           "CD5FFD1E-E932-4E3A-BF74-18BF0B1BBD83" },
            { "Upgrades",          "3689BDC8-B205-4AF4-8D4A-A63924C5E9D5" }
        };

        /// <summary>
        /// https://docs.microsoft.com/en-us/previous-versions/windows/desktop/wua_sdk/search-criteria
        /// </summary>
        public async Task<List<dynamic>> PendingOSUpdates()
        {
            // Returns null when the monitor last saw the machine offline, and an empty list when
            // the search throws, so the two outcomes stay distinct.
            try
            {
                if (_onlineMonitor.OnlineAtLastCheck)
                {
                    List<string> categoryIDs = [_categoryIDs["SecurityUpdates"], _categoryIDs["CriticalUpdates"]];
                    StringBuilder sb = new StringBuilder();
                    // Joins the clauses with OR. For the two identifiers here, the loop writes the
                    // first clause, then " OR ", then the second clause. No separator trails,
                    // because the check skips the last index.
                    for (int i = 0; i < categoryIDs.Count; i++)
                    {
                        sb.Append($"CategoryIDs contains '{categoryIDs[i]}'");
                        if (i < categoryIDs.Count - 1)
                        {
                            sb.Append(" OR ");
                        }
                    }
                    string searchQuery = sb.ToString();

                    // Creates the Windows Update Agent session from its COM ProgID. Every call on
                    // it is late bound through dynamic, so a wrong member name fails only at run
                    // time.
                    dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
                    dynamic updateSearcher = session.CreateUpdateSearcher();
                    // The query filters on category only, so installed updates can come back and
                    // are dropped below.
                    dynamic searchResult = updateSearcher.Search(searchQuery);

                    int count = 0;
                    var updates = new List<dynamic>();
                    foreach (dynamic update in searchResult.Updates)
                    {
                        // Errors are caught per update, so one unreadable entry is logged and
                        // skipped instead of ending the scan. The COM error code matched first is
                        // logged only at debug level.
                        try
                        {
                            if (!update.IsInstalled)
                            {
                                updates.Add(update);
                                count++;
                            }
                        }
                        catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x8002802B))
                        {
                            await _logger.LogDebugMessageOnce(ex.Message);
                        }
                        catch (Exception ex)
                        {
                            await _logger.LogErrorMessageOnce(ex.Message, nameof(PendingOSUpdates));
                        }
                    }
                    return updates;
                }
                return null;
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.LogErrorMessageOnce(ex.Message, nameof(PendingOSUpdates));
                    return [];
                }
                catch (Exception)
                {
                    return [];
                }
            }
        }

        /// <summary>
        /// Static, so the count is shared by every instance. It counts consecutive WMI failures and
        /// resets to 0 after any pass that doesn't throw.
        /// </summary>
        private static int _numGetExternalFirewallFailures = 0;
        public async Task<bool?> FirewallEnabled()
        {
            try
            {
                bool resultFirewall = await IsWindowsFirewallEnabled();
                int result = 0;

                // Once three failures in a row have been counted, the WMI lookup is skipped for
                // the rest of the process, since the only reset is inside this block. From then
                // on, only the firewall manager result decides.
                if (_numGetExternalFirewallFailures < 3)
                {
                    try
                    {
                        // Tries the newer namespace first and falls back to the older one. If
                        // neither connects, result stays 0, and the pass still counts as a success
                        // for the counter.
                        if (NamespaceExists("root\\SecurityCenter2"))
                        {
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT * FROM FirewallProduct"))
                            {
                                foreach (ManagementObject instance in searcher.Get())
                                {
                                    result++;
                                }
                            }
                        }
                        else if (NamespaceExists("root\\SecurityCenter"))
                        {
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\SecurityCenter", "SELECT * FROM FirewallProduct"))
                            {
                                foreach (ManagementObject instance in searcher.Get())
                                {
                                    result++;
                                }
                            }
                        }
                        _numGetExternalFirewallFailures = 0;
                    }
                    catch (ManagementException)
                    {
                        _numGetExternalFirewallFailures++;
                    }
                    catch (Exception)
                    {
                        _numGetExternalFirewallFailures++;
                    }
                }
                // Example: no registered firewall product (result 0) with the Windows firewall on
                // gives true, and one registered product with it off also gives true.
                return result > 0 || resultFirewall;
            }
            catch (Exception)
            {
                // Null means the check itself failed, which callers can tell apart from a firewall
                // reported as off.
                return null;
            }
        }

        /// <summary>
        /// Probes a WMI namespace by connecting to it. Only ManagementException counts as absence.
        /// Other exceptions reach the caller, where FirewallEnabled counts them as failures.
        /// </summary>
        private static bool NamespaceExists(string namespacePath)
        {
            try
            {
                new ManagementScope(namespacePath).Connect();
                return true;
            }
            catch (ManagementException)
            {
                return false;
            }
        }

        //Back up if other methods didn't work
        public async Task<bool> IsWindowsFirewallEnabled()
        {
            Type? firewallManagerType;
            dynamic firewallManager = null;
            dynamic currentProfile = null;
            bool isFirewallEnabled;

            try
            {
                // Non-NT platforms report false, while a missing firewall manager type or any
                // error below reports true.
                if (OSVersion.Platform != PlatformID.Win32NT)
                {
                    return false;
                }

                firewallManagerType = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
                if (firewallManagerType == null)
                {
                    // No firewall manager, no need to continue.
                    return true;
                }

                firewallManager = Activator.CreateInstance(firewallManagerType);
                // Reads the state of the profile currently in force from the firewall manager's
                // local policy.
                currentProfile = firewallManager.LocalPolicy.CurrentProfile;
                isFirewallEnabled = currentProfile.FirewallEnabled;
            }
            catch (Exception ex)
            {
                await _logger.LogErrorMessageOnce(ex.ToString(), nameof(IsWindowsFirewallEnabled));
                return true;
            }
            finally
            {
                // The finally block runs before either return below and releases both COM objects.
                // A failure while releasing is only logged and does not change the result.
                try
                {
                    if (currentProfile != null)
                    {
                        Marshal.ReleaseComObject(currentProfile);
                    }

                    if (firewallManager != null)
                    {
                        Marshal.ReleaseComObject(firewallManager);
                    }
                }
                catch (Exception ex)
                {
                    await _logger.LogErrorMessageOnce(ex.ToString(), nameof(IsWindowsFirewallEnabled));
                }
            }
            return isFirewallEnabled;
        }

        public static class OS
        {
            private const int OS_ANYSERVER = 29;
            [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
            private static extern bool IsOS(int os);
            /// <summary>
            /// Returns the native IsOS answer for the OS_ANYSERVER constant, calling the shlwapi
            /// export by its ordinal.
            /// </summary>
            public static bool IsWindowsServer()
            {
                return IsOS(OS_ANYSERVER);
            }
        }

        /// <summary>
        /// Gets the number of failed login attempts recorded in the security event log (Windows).  Admins only
        /// </summary>
        public int? GetNumberOfFailedRemoteLogin()
        {
            try
            {
                // Reading the Security log needs administrator rights, so non-admins get null
                // without the log being opened.
                var isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                if (!isAdmin) return null;
                // use early bound to load only the "security" eventlog.
                int failed = 0;
                int EventID = 4625; // "An account failed to log on"
                EventLog eventLog = new EventLog("Security");

                // Counts every matching entry the log currently holds, with no time window, so the
                // total depends on how much the log retains.
                foreach (EventLogEntry logEntry in eventLog.Entries)
                {
                    if (logEntry.EventID == EventID)
                    {
                        failed++;
                    }
                }
                eventLog.Close();
                return failed;
            }
            catch
            {
            }
            // Any exception, including one while reading entries, yields 0 rather than null. So 0
            // can mean either no failed logons or a read that threw.
            return 0;
        }

        /// <summary>
        /// Looks up the current user name in the local machine's account store and returns when
        /// that account's password was last set. It returns null when the account is not found, the
        /// value is unset or the lookup throws.
        /// </summary>
        public async Task<DateTime?> GetLastOSPasswordChange()
        {
            try
            {
                using DirectoryServices.PrincipalContext principalContext = new DirectoryServices.PrincipalContext(DirectoryServices.ContextType.Machine);
                using DirectoryServices.UserPrincipal user = DirectoryServices.UserPrincipal.FindByIdentity(principalContext, UserName);
                if (user != null)
                {
                    return user.LastPasswordSet;
                }
                return null;
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.LogErrorMessageOnce(ex.Message, nameof(GetLastOSPasswordChange));
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the local account for the current user name has its
        /// password-not-required flag cleared. An unknown account or any error gives false.
        /// </summary>
        public async Task<bool> PasswordRequired()
        {
            try
            {
                using DirectoryServices.PrincipalContext principalContext = new DirectoryServices.PrincipalContext(DirectoryServices.ContextType.Machine);
                using DirectoryServices.UserPrincipal user = DirectoryServices.UserPrincipal.FindByIdentity(principalContext, UserName);
                if (user == null)
                {
                    await _logger.LogWarningMessageOnce("user principal is null");
                    return false;
                }

                return !user.PasswordNotRequired;
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error(ex, nameof(PasswordRequired));
                    return false;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// The logger is used in the error paths of most methods, and the monitor decides whether
        /// PendingOSUpdates searches at all.
        /// </summary>
        public SecurityChecker(MITEVEX.Models.Interfaces.ILogger logger, MITEVEX.Utilities.OnlineMonitor onlineMonitor)
        {
            _logger = logger;
            _onlineMonitor = onlineMonitor;
        }
    }
}
