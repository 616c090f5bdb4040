#nullable enable

using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MITEVEX.Core.ViewModels.Services.Toasts;

public static class ToastDiagnostics
{
    [Conditional("DEBUG")]
    public static void Write(string area, string message, [CallerMemberName] string memberName = "")
    {
#if DEBUG
        var decoratedMessage = string.IsNullOrWhiteSpace(message)
            ? memberName
            : $"{Environment.CurrentManagedThreadId} {DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture)} {area}.{memberName}: {message}";

        Debug.WriteLine(decoratedMessage);
        Trace.WriteLine(decoratedMessage);
#endif
    }
}
