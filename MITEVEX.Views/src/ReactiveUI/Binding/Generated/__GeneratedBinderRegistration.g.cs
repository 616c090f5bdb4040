#nullable enable

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using ReactiveUI.Binding;
using ReactiveUI.Binding.Generated;

namespace ReactiveUI.Binding.Generated;

/// <summary>
/// Registration entry point for generated IBinder implementations.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class __GeneratedBinderRegistration
{
    internal static void Initialize()
    {
    }
}
