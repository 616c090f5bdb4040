/*
 * An immutable positional record that bundles one row's eight values, with equality comparing
 * every value.
 */
namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public sealed record HttpsConnectivityTargetRow(
    string Id,
    int Order,
    string Target,
    string Category,
    string Endpoint,
    string Outcome,
    string Detail,
    string EvidenceTime);
