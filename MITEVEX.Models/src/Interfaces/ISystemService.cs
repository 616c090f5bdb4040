using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
	/// <summary>
	/// What the program asks of the operating system: the clock's offset and how to correct it, and
	/// the public IP address.
	/// </summary>
	public interface ISystemService
	{
		bool CanAdjustPCTime { get; }

		Task<bool> TrySyncPCTime();

		Task<bool> TryOpenTimeAndDateSettings();

		Task<string> GetDirectionsToSyncTime();

		Task<(bool isInSync, long millisecondsOutOfSync)> IsPCTimeInSync();

		/// <summary>
		/// Never throws; check Successful before reading the address.
		/// </summary>
		Task<IpInfo> GetCurrentIP();

		void SubscribeToPCTimeSyncStatusChanged(SWSubscribeType subscribeType, Func<StatusChangedDTO<NannyStatus>, Task> callback);
	}
}
