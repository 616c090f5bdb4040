namespace MITEVEX.Utilities.Algos
{
	/// <summary>
	/// Labels not mapped in GetDisplayText show their enum name as written.
	/// </summary>
	public enum AlgoButtonText
	{
		None,
		Start,
		Stop,
		CancelOrders,
		Archive,
        Delete,
		LoadAccount,
		Loading,
		LoadError,
		SendLogs,
		Unknown,

		// Names other parts of the program give these values, and values only they use.
		Cancel = CancelOrders,
		Load = LoadAccount,
		Logging = SendLogs,
		ArchiveAndDelete,
		Clean,
		Close,
		Connecting,
		Disconnected,
		LogsFailed,
		Pause,
		Play,
		StartDisabled,
		StopToPause
	}
}
