using MITEVEX.Models.Enums;

namespace MITEVEX.Models.Interfaces
{
	public interface ISleepHelper
	{
		/// <summary>
		/// Event to fire when computer wakes up after sleeping.
		/// Useful for platforms where this functionality may not be provided
		/// </summary>
		event EventHandler? ComputerWokeUpAfterSleep;

		/// <summary>
		/// Callers must handle a null first item as well as true and false.
		/// </summary>
		Task<(bool? ComputerIsSetToSleep, int SleepAfterSeconds, ACLineStatus ACLineStatus)> ComputerIsSetToSleep();
	}
}
