// Stand-in for SytaZa.Backends.Native's diagnostic records: the engine reports console output,
// script exceptions and resource and runtime failures through these. The stand-in page runs no
// script, so it raises none of them itself.
namespace SytaZa.Backends.Native;

public enum SytaZaRuntimeState { Created, Running, Disposed }

public sealed record SytaZaDiagnosticContext(string Source, DateTimeOffset Timestamp);

public sealed record SytaZaConsoleMessage(string Level, string Message, SytaZaDiagnosticContext Context);

public sealed record SytaZaJavaScriptException(string Message, string Stack, SytaZaDiagnosticContext Context);

public sealed record SytaZaResourceFailure(string Url, string Reason, SytaZaDiagnosticContext Context);

public sealed record SytaZaRuntimeFailure(string Reason, SytaZaDiagnosticContext Context);

/// <summary>Bytes the page holds in its script heap and outside it.</summary>
public readonly record struct SytaZaMemoryUsage(ulong UsedHeapBytes, ulong ExternalBytes);
