/*
 * Build flavours as named integer values, with Unknown as zero.
 */
namespace MITEVEX.Core.Utilities
{
	public enum BuildConfiguration
	{
		Unknown = 0,
		Debug = 1,
		RC = 2,
		Stable = 3,
		DebugWWWin = 4,
		DebugLinux = 5
	}
}
