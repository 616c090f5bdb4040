/*
 * A diagnostic test's name, its feedback, and whether it passed.
 */
namespace MITEVEX.Models.EngineModels;

public class DiagnosticTestResult
{
    public string DiagnosticTest { get; init; }
    public string Feedback       { get; init; }
    public bool   IsSuccessful   { get; init; }
}
