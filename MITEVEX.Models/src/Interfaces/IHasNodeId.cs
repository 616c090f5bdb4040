/*
 * Exposes a settable NodeIds string on implementing types.
 */
namespace MITEVEX.Models.Interfaces
{
    public interface IHasNodeId
    {
        public string NodeIds { get; set; }
    }
}
