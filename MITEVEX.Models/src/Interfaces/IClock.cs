/*
 * Exposes the current time as both a UTC and a local DateTime, behind an interface instead of the
 * DateTime statics.
 */
namespace MITEVEX.Models.Interfaces
{
	public interface IClock
	{
		DateTime UTCNow { get; }

		DateTime Now { get; }
	}
}
