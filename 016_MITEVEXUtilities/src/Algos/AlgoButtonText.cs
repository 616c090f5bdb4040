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
		Unknown
	}
}
