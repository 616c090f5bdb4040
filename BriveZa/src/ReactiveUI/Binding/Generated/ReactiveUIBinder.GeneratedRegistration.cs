/*
 * Offers an Initialize entry point with an empty body, excluded from code-coverage measurement.
 */
using System.Diagnostics.CodeAnalysis;

namespace ReactiveUI.Binding.Generated;

[ExcludeFromCodeCoverage]
internal static class __GeneratedBinderRegistration
{
    internal static void Initialize()
    {
    }
}
