using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace TEMImage.Shared.Logging.Helpers;

/// <summary>
/// Describes the application method that is currently executing, for use as a log source label.
/// </summary>
public static class CallerDescription
{
    /// <summary>
    /// Only methods whose namespace starts with this prefix are counted as application methods.
    /// </summary>
    private const string ApplicationNamespace = "TEMImage";
    /// <summary>
    /// NoInlining keeps Describe as its own frame, so skipping one frame lands exactly on the
    /// caller.
    /// </summary>
    private const string Separator = " <- ";

    /// <summary>
    /// Returns a label describing the application method that is executing: the calling method plus the
    /// methods that called it, outermost last, ignoring every method outside the application namespace or
    /// whose namespace starts with <paramref name="excludedNamespacePrefix"/>. Each method is rendered as
    /// "Class.Method", followed by ':' and the source line number when it is known, and the methods are
    /// joined by " &lt;- ". Returns "unknown" when no application method is found.
    /// </summary>
    /// <param name="excludedNamespacePrefix">
    /// Methods whose declaring namespace starts with this prefix are skipped when building the label.
    /// </param>
    /// <param name="maxFrames">The maximum number of application methods included in the label.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Describe(string excludedNamespacePrefix, int maxFrames = 3)
    {
        // Skip Describe itself so the first frame examined is the direct caller
        StackFrame[] frames = new StackTrace(1, true).GetFrames();
        StringBuilder description = new();
        string? previousMethod = null;
        int count = 0;

        foreach (StackFrame frame in frames)
        {
            if (count == maxFrames)
            {
                break;
            }

            string? methodName = DescribeMethod(frame.GetMethod(), excludedNamespacePrefix);
            // Consecutive frames that map to the same label, such as a lambda and the method that
            // defines it, are shown once.
            if (methodName is null || methodName == previousMethod)
            {
                continue;
            }

            previousMethod = methodName;
            if (count > 0)
            {
                description.Append(Separator);
            }
            description.Append(methodName);

            // The line executing in this method is the call made to the method described before it
            int callLine = frame.GetFileLineNumber();
            // Line numbers are zero when no debug symbols are found, and then the suffix is left
            // off.
            if (callLine > 0)
            {
                description.Append(':').Append(callLine);
            }

            count++;
        }

        // Returns "unknown" when every frame is skipped or when maxFrames is zero.
        return count > 0 ? description.ToString() : "unknown";
    }

    /// <summary>
    /// Returns the class name and the method name for <paramref name="method"/> (e.g.
    /// "ContourMapGeopackageExporter.Export"), or <see langword="null"/> when the method is not an
    /// application method or when its declaring namespace starts with <paramref name="excludedNamespacePrefix"/>.
    /// </summary>
    private static string? DescribeMethod(MethodBase? method, string excludedNamespacePrefix)
    {
        Type? declaringType = method?.DeclaringType;
        if (method == null || declaringType == null)
        {
            return null;
        }

        // The frame may be inside a local function or a lambda, whose generated member is named
        // "<CreateFeatureCollection>g__AddRegion|0_2", or a compiler-generated type such as a closure
        // ("<>c__DisplayClass0_0"). Walk out to the defining member and the type that encloses it so that
        // e.g. the lambda body "<Export>b__10_3" of SomeMapType's Export method is reported as
        // "SomeMapType.Export".
        string methodName = method.Name;
        if (TryGetOriginalName(methodName, out string original))
        {
            methodName = original;
        }
        // Only nested types whose name starts with '<' are unwrapped, so a normal nested class is
        // kept as the declaring type.
        while (declaringType.DeclaringType != null && declaringType.Name.StartsWith('<'))
        {
            if (TryGetOriginalName(declaringType.Name, out string typeOriginal))
            {
                // The closure type's name can hold the defining method more exactly than the
                // lambda name, so it overrides the earlier value.
                methodName = typeOriginal;
            }
            declaringType = declaringType.DeclaringType;
        }

        string? namespaceName = declaringType.Namespace;
        // Ordinal comparison, so the prefix match is case-sensitive and does not depend on
        // culture.
        if (namespaceName is null
            || !namespaceName.StartsWith(ApplicationNamespace, StringComparison.Ordinal)
            || namespaceName.StartsWith(excludedNamespacePrefix, StringComparison.Ordinal))
        {
            return null;
        }

        return StripGenericArity(declaringType.Name) + "." + methodName;
    }

    /// <summary>
    /// Extracts the name from a compiler-generated name that wraps it in angle brackets, e.g. "Export"
    /// from "&lt;Export&gt;b__10_3".
    /// </summary>
    private static bool TryGetOriginalName(string generatedName, out string original)
    {
        original = string.Empty;
        if (!generatedName.StartsWith('<'))
        {
            return false;
        }

        // Brackets are counted by depth, so the match stops at the '>' that closes the first '<'.
        int depth = 0;
        for (int i = 0; i < generatedName.Length; i++)
        {
            if (generatedName[i] == '<')
            {
                depth++;
            }
            else if (generatedName[i] == '>')
            {
                depth--;
                if (depth == 0)
                {
                    // An empty "<>" prefix, as in "<>c", has no original name.
                    if (i <= 1)
                    {
                        return false;
                    }

                    string candidate = generatedName[1..i];

                    // A generated name nested inside another one is unwrapped in turn.
                    if (candidate.StartsWith('<'))
                    {
                        return TryGetOriginalName(candidate, out original);
                    }

                    original = candidate;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the generic arity suffix from a class name (e.g. "SomeMapType`1" becomes "SomeMapType").
    /// </summary>
    private static string StripGenericArity(string typeName)
    {
        int arity = typeName.IndexOf('`');
        return arity >= 0 ? typeName[..arity] : typeName;
    }
}
