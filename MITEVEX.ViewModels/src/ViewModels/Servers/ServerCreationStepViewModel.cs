/*
 * Holds one server creation step's read-only display state, deriving marker, state text and
 * description once from the constructor's three flags.
 */
namespace MITEVEX.ViewModels.ViewModels.Servers;

public sealed class ServerCreationStepViewModel
{
    public ServerCreationStepViewModel(string label, string details, bool complete, bool current, bool unknown)
    {
        Label = label;
        Details = details;
        Complete = complete;
        Current = current;
        Marker = complete ? "✓" : "○";
        // Complete outranks current: both true gives Done.
        StateLabel = complete ? "Done" : current ? "Working" : "Pending";
        // Empty unless unknown and not current.
        Description = unknown && !current ? "Not yet confirmed" : "";
    }

    public string Label { get; }
    public string Details { get; }
    public string Marker { get; }
    public string StateLabel { get; }
    public bool Complete { get; }
    public bool Current { get; }
    public string Description { get; }
}
