/*
 * Resolves views for data through a generated lookup that tries the exact type, then base types,
 * then interfaces; on a miss it logs the type and returns no control.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using MITEVEX.Utilities;

namespace BriveZa;

[global::StaticViewLocator.StaticViewLocator(
    GenerateIDataTemplate = true,
    GenerateRuntimeTypeFallbackMethods = false,
    GeneratedAdapterResolutionMode = StaticViewLocator.ViewResolutionMode.ExactThenBaseTypesThenInterfaces)]
public partial class ViewLocator : IDataTemplate
{
    private ViewLocator()
    {
    }

    protected virtual Control? BuildMissingView(object? data, Type type)
    {
        LogResolutionFailure(type);
        // Returning null leaves the data without a view; a subclass can override this to build a
        // placeholder instead.
        return null;
    }

    private static void LogResolutionFailure(Type type)
    {
        var message = $"[ViewLocator] Failed to resolve view for '{type.FullName}'.";
        // A logger failure is swallowed here, so a missing view never turns into an exception.
        try
        {
            GlobalServices.Logger.LogErrorMessageOnce(message, nameof(LogResolutionFailure));
        }
        catch
        {
            // Best-effort logging only.
        }
    }
}
