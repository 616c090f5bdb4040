/*
 * Exposes a read-only int UniqueId on implementing types.
 */
namespace MITEVEX.Models.Interfaces
{
	public interface IHasUniqueIdentifier
	{
		public int UniqueId { get; }
	}
}
