using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;

namespace MITEVEX.Models.DTO.System
{
    /// <summary>
    /// Class for establishing a rate limit status.
    /// </summary>
    public class RateLimitStatus : NannyStatus
    {
        /// <summary>
        /// Constructs a rate limit status.
        /// </summary>
        /// <param name="status">Status of rate limit.</param>
        /// <param name="snapshots">Snapshots containing usage information for all exchange rates with limits.</param>
        public RateLimitStatus(NannyStatusLevel status, List<RateLimitSnapshotDTO> snapshots, DateTime utcNow) : base(status, utcNow)
        {
            // Held by reference, so later changes to the caller's list show up here.
            Snapshots = snapshots;
        }


        /// <summary>
        /// Settable, but replacing the list does not change StatusLevel, which stays as
        /// constructed.
        /// </summary>
        public List<RateLimitSnapshotDTO> Snapshots { get; set; }
    }

    public class RateLimitSnapshot
    {
        /// <summary>
        /// Each instance starts with its own empty map.
        /// </summary>
        public Engine.Utilities.SWConcDictionary<String, RateLimitSnapshotDTO> RateLimitDictionary = new Engine.Utilities.SWConcDictionary<String, RateLimitSnapshotDTO>();
    }
}
