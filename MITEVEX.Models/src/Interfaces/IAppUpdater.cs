/*
 * IAppUpdater checks for and applies updates and reports the updater state and the minimum
 * version; through IAppVersionProvider it also gives the running version and application id. The
 * alias makes SemanticVersion mean the NuGet.Versioning type.
 */
using Newtonsoft.Json.Linq;
using NuGet.Versioning;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.WebService.Models;
using System;
using System.Threading.Tasks;
using Velopack;
using static System.Net.WebRequestMethods;
using SemanticVersion = NuGet.Versioning.SemanticVersion;

namespace MITEVEX.Models.Interfaces
{
    public interface IAppUpdater : IAppVersionProvider
    {
        /// <summary>
        /// updateInfo defaults to null; CheckForUpdatesAsync yields a value of its type.
        /// </summary>
        Task Update(UpdateInfo updateInfo = null);
        Task<UpdateInfo> CheckForUpdatesAsync();
        string ReleaseNotes { get; }
        Task<bool> MeetsMinimumVersion();
        Task<SemanticVersion> GetMinimumVersion();
        IObservable<AppUpdaterState> AppUpdaterState { get; }
    }

    public interface IAppVersionProvider
    {
        SemanticVersion GetCurrentVersion();
        string GetCurrentVersionString();
        int ApplicationId { get; }
    }
}
