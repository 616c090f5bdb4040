// Stand-in for SytaZa.Backends.Avalonia.Native, the Avalonia host of the SytaZa engine (a native
// script engine with its own renderer and the TradingView chart bundle). The engine, its native
// library and the bundle can't be had: the view draws nothing and its page (SytaZaWindow) runs no
// script. The page keeps what .NET sets and calls on it, and lets a caller play the chart's part
// by calling the .NET bridges the chart code registers.
using System.Threading.Channels;
using Avalonia.Controls;
using SytaZa.Backends.Native;
using SytaZa.JavaScript.Interop;

namespace SytaZa.Backends.Avalonia.Native;

public static class NativeSytaZaRuntime
{
    /// <summary>The stand-in has no native library to load.</summary>
    public static Task PrewarmAsync(string nativeLibraryPath) => Task.CompletedTask;
}

public sealed class NativeSytaZaView : Control, IAsyncDisposable
{
    public event Action<SytaZaResourceFailure>? ResourceFailed;
    public event Action<SytaZaRuntimeFailure>? RuntimeFailed;
    public event Action<SytaZaJavaScriptException>? JavaScriptException;
    public event Action<SytaZaConsoleMessage>? ConsoleMessage;

    public SytaZaRuntimeState RuntimeState { get; private set; }

    /// <summary>Diagnostics the engine dropped; the stand-in raises none, so drops none.</summary>
    public long DroppedDiagnosticCount => 0;

    public string? DocumentUrl { get; private set; }

    /// <summary>The loaded document's page, null before LoadAsync.</summary>
    public SytaZaWindow? Window { get; private set; }

    public SytaZaMemoryUsage MemoryUsage => new(Window?.RetainedBytes ?? 0, 0);

    public Task LoadAsync(string documentUrl, string nativeLibraryPath, string compilationCacheDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(RuntimeState == SytaZaRuntimeState.Disposed, this);
        DocumentUrl = documentUrl;
        Window = new SytaZaWindow();
        RuntimeState = SytaZaRuntimeState.Running;
        return Task.CompletedTask;
    }

    public NativeJavaScriptInvoker CreateJavaScriptInvoker()
        => new(Window ?? throw new InvalidOperationException("No document is loaded."));

    public Task FlushRuntimeDiagnosticsAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task<string> EvaluateJsonAsync(string expression, string documentName, CancellationToken cancellationToken)
        => Task.FromException<string>(new NotSupportedException("The SytaZa stand-in runs no JavaScript."));

    public ValueTask DisposeAsync()
    {
        Window?.Close();
        RuntimeState = SytaZaRuntimeState.Disposed;
        return ValueTask.CompletedTask;
    }
}

public sealed class NativeJavaScriptInvoker : IJavaScriptBinaryBidirectionalInvoker, IDisposable
{
    private readonly SytaZaWindow _window;
    private volatile bool _disposed;

    internal NativeJavaScriptInvoker(SytaZaWindow window) => _window = window;

    public bool IsBinaryInteropAvailable => !_disposed;

    public ValueTask InvokeBinaryVoidAsync<TArguments, TCodec>(JavaScriptBinaryCallSite callSite, JavaScriptObjectReference target,
        TArguments arguments, CancellationToken cancellationToken = default)
        where TCodec : IJavaScriptBinaryArgumentsCodec<TArguments>
    {
        Invoke<TArguments, TCodec>(callSite, target, arguments, cancellationToken);
        return ValueTask.CompletedTask;
    }

    public ValueTask<TResult> InvokeBinaryAsync<TArguments, TResult, TCodec>(JavaScriptBinaryCallSite callSite, JavaScriptObjectReference target,
        TArguments arguments, CancellationToken cancellationToken = default)
        where TCodec : IJavaScriptBinaryCodec<TArguments, TResult>
        => ValueTask.FromResult(TCodec.DecodeResult(Invoke<TArguments, TCodec>(callSite, target, arguments, cancellationToken), this));

    private JavaScriptBinaryValue Invoke<TArguments, TCodec>(JavaScriptBinaryCallSite callSite, JavaScriptObjectReference target,
        TArguments arguments, CancellationToken cancellationToken)
        where TCodec : IJavaScriptBinaryArgumentsCodec<TArguments>
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var writer = new JavaScriptBinaryWriter();
        var encoded = TCodec.EncodeArguments(ref writer, in arguments);
        return _window.Apply(callSite, target, writer.GetValue(encoded));
    }

    public ValueTask ReleaseAsync(JavaScriptObjectReference reference, CancellationToken cancellationToken = default)
    {
        _window.Release(reference);
        return ValueTask.CompletedTask;
    }

    public ValueTask<JavaScriptObjectReference> RegisterBinaryCallbackTargetAsync(IJavaScriptBinaryCallbackTarget target,
        JavaScriptBinaryCallbackMethod[] methods, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return ValueTask.FromResult(_window.Retain(new CallbackTarget(target, methods)));
    }

    ValueTask<JavaScriptPendingCallback> IJavaScriptBidirectionalInvoker.ReadCallbackAsync(CancellationToken cancellationToken)
        => _window.ReadCallbackAsync(cancellationToken);

    public void Dispose() => _disposed = true;
}

internal sealed record CallbackTarget(IJavaScriptBinaryCallbackTarget Target, JavaScriptBinaryCallbackMethod[] Methods);

/// <summary>
/// The page's global "window" object: it keeps the properties .NET sets and the latest call of each
/// method, and queues the page's calls into .NET for the callback pump.
/// </summary>
public sealed class SytaZaWindow
{
    private readonly object _sync = new();
    private readonly Dictionary<long, object> _handles = new();
    private readonly Dictionary<string, JavaScriptNode?> _properties = new();
    private readonly Dictionary<string, JavaScriptNode?> _lastCalls = new();
    private readonly Channel<JavaScriptPendingCallback> _callbacks = Channel.CreateUnbounded<JavaScriptPendingCallback>();
    private long _lastHandle;

    /// <summary>Arguments of the latest call of a page method; not present if it was never called.</summary>
    public JavaScriptBinaryValue LastCall(string method)
    {
        lock (_sync) return new JavaScriptBinaryValue(_lastCalls.GetValueOrDefault(method));
    }

    public JavaScriptBinaryValue GetProperty(string name)
    {
        lock (_sync) return new JavaScriptBinaryValue(_properties.GetValueOrDefault(name));
    }

    /// <summary>
    /// Plays the chart's part: calls a method of the .NET bridge held in a window property and
    /// completes when the bridge has handled it. Arguments are strings, numbers, booleans or null.
    /// </summary>
    public async Task CallDotnetAsync(string bridgeProperty, string method, params object?[] arguments)
    {
        if (Resolve(GetProperty(bridgeProperty).GetHandle()) is not CallbackTarget target)
            throw new InvalidOperationException($"The window property '{bridgeProperty}' holds no .NET bridge.");
        var callback = target.Methods.FirstOrDefault(candidate => candidate.Name == method)
            ?? throw new MissingMethodException(method);
        var writer = new JavaScriptBinaryWriter();
        var array = writer.BeginArray(arguments.Length);
        for (var index = 0; index < arguments.Length; index++)
        {
            writer.SetArrayItem(array, index, arguments[index] switch
            {
                null => writer.WriteNull(),
                string text => writer.WriteString(text),
                bool flag => writer.WriteBoolean(flag),
                IConvertible number => writer.WriteNumber(number.ToDouble(null)),
                var other => throw new ArgumentException($"A {other.GetType().Name} can't be sent to .NET.", nameof(arguments)),
            });
        }
        var completion = new JavaScriptBinaryCallbackCompletion();
        await _callbacks.Writer.WriteAsync(new JavaScriptPendingCallback(target.Target, callback.Id, writer.GetValue(array), completion)).ConfigureAwait(false);
        await completion.Task.ConfigureAwait(false);
    }

    internal ulong RetainedBytes
    {
        get
        {
            lock (_sync) return (ulong)_properties.Values.Concat(_lastCalls.Values).Sum(node => node?.Size ?? 0);
        }
    }

    internal JavaScriptObjectReference Retain(object target)
    {
        lock (_sync)
        {
            _handles[++_lastHandle] = target;
            return new JavaScriptObjectReference(_lastHandle);
        }
    }

    internal void Release(JavaScriptObjectReference reference)
    {
        lock (_sync) _handles.Remove(reference.Id);
    }

    private object Resolve(JavaScriptObjectReference reference)
    {
        lock (_sync)
        {
            return _handles.TryGetValue(reference.Id, out var target)
                ? target
                : throw new InvalidOperationException($"JavaScript handle {reference.Id} is not alive.");
        }
    }

    internal JavaScriptBinaryValue Apply(JavaScriptBinaryCallSite callSite, JavaScriptObjectReference target, JavaScriptBinaryValue arguments)
    {
        var name = callSite.MemberName;
        if (callSite.Operation == JavaScriptBinaryOperation.GlobalGet)
        {
            // "window" is the only global the page defines; the chart widget ("tvWidget") needs
            // the chart bundle and stays undefined.
            var writer = new JavaScriptBinaryWriter();
            return writer.GetValue(name == "window" ? writer.WriteHandle(Retain(this)) : writer.WriteUndefined());
        }
        if (callSite.Operation != JavaScriptBinaryOperation.GlobalCall && Resolve(target) is not SytaZaWindow)
            throw new InvalidOperationException($"JavaScript handle {target.Id} is not a page object.");
        lock (_sync)
        {
            switch (callSite.Operation)
            {
                case JavaScriptBinaryOperation.GetProperty:
                    return new JavaScriptBinaryValue(_properties.GetValueOrDefault(name));
                case JavaScriptBinaryOperation.SetProperty:
                    _properties[name] = arguments.GetArrayItem(0).Node;
                    return default;
                default:
                    _lastCalls[name] = arguments.Node;
                    return default;
            }
        }
    }

    internal ValueTask<JavaScriptPendingCallback> ReadCallbackAsync(CancellationToken cancellationToken)
        => _callbacks.Reader.ReadAsync(cancellationToken);

    internal void Close() => _callbacks.Writer.TryComplete();
}
