// Stand-in for SytaZa.JavaScript.Interop, the binary call transport between .NET and the SytaZa
// JavaScript engine. The real engine can't be had; this keeps only the members the chart code
// calls. Values travel as an in-memory tree instead of the engine's binary ABI, and calls land on
// the stand-in page (SytaZaWindow), which runs no script and draws nothing.
using System.Text;
using System.Text.Json;

namespace SytaZa.JavaScript.Interop;

public enum JavaScriptBinaryValueKind
{
    NotPresent,
    Undefined,
    Null,
    Boolean,
    Number,
    String,
    Array,
    Object,
    Handle,
    ArrayBegin = Array,
}

public enum JavaScriptBinaryOperation { GlobalGet, GlobalCall, GetProperty, SetProperty, InvokeMethod, InvokeVoid, MethodCall }

public enum JavaScriptBinaryResultMode { None, Void, Normal, Value, Handle, JavaScriptReference }

[Flags]
public enum JavaScriptBinaryCallFlags { None = 0, ReturnsPromise = 1 }

public enum JavaScriptCallbackReturnKind { Void }

public readonly struct JavaScriptBinaryVoid;

/// <summary>A handle to a page object or to a registered .NET callback target; default is empty.</summary>
public readonly record struct JavaScriptObjectReference(long Id)
{
    public bool IsEmpty => Id == 0;
}

public readonly record struct JavaScriptFunctionReference(JavaScriptObjectReference Reference);

/// <summary>default means the argument is absent (undefined); a given null stays null.</summary>
public readonly struct JavaScriptOptional<T>
{
    public JavaScriptOptional(T value)
    {
        HasValue = true;
        Value = value;
    }

    public bool HasValue { get; }

    public T Value { get; }
}

public sealed class JavaScriptBinaryCallSite(
    JavaScriptBinaryOperation operation,
    string? propertyName = null,
    string? methodName = null,
    JavaScriptBinaryResultMode resultMode = JavaScriptBinaryResultMode.None,
    JavaScriptBinaryCallFlags flags = JavaScriptBinaryCallFlags.None)
{
    public JavaScriptBinaryOperation Operation { get; } = operation;
    public string MemberName { get; } = methodName ?? propertyName ?? throw new ArgumentNullException(nameof(methodName));
    public JavaScriptBinaryResultMode ResultMode { get; } = resultMode;
    public JavaScriptBinaryCallFlags Flags { get; } = flags;
}

public sealed class JavaScriptBinaryCallbackMethod(
    string name,
    uint id,
    JavaScriptCallbackReturnKind returnKind = JavaScriptCallbackReturnKind.Void,
    bool hasSynchronousResult = false)
{
    public string Name { get; } = name;
    public uint Id { get; } = id;
    public JavaScriptCallbackReturnKind ReturnKind { get; } = returnKind;
    public bool HasSynchronousResult { get; } = hasSynchronousResult;
}

/// <summary>Completes the page's pending call into .NET.</summary>
public sealed class JavaScriptBinaryCallbackCompletion
{
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task Task => _completion.Task;

    public void SetVoid() => _completion.TrySetResult();

    internal void SetException(Exception error) => _completion.TrySetException(error);
}

internal sealed class JavaScriptNode(JavaScriptBinaryValueKind kind)
{
    public JavaScriptBinaryValueKind Kind { get; } = kind;
    public double Number { get; init; }
    public string? Text { get; init; }
    public bool Boolean { get; init; }
    public long Handle { get; init; }
    public JavaScriptNode?[]? Items { get; init; }
    public string?[]? Names { get; init; }

    /// <summary>A rough byte count of what the page retains for this value.</summary>
    public long Size => 16 + 2L * (Text?.Length ?? 0)
        + (Items?.Sum(item => item?.Size ?? 0) ?? 0)
        + (Names?.Sum(name => 2L * (name?.Length ?? 0)) ?? 0);
}

/// <summary>Builds one call's values; each Write or Begin returns the index of its node.</summary>
public struct JavaScriptBinaryWriter
{
    private List<JavaScriptNode>? _nodes;

    private uint Add(JavaScriptNode node)
    {
        (_nodes ??= []).Add(node);
        return (uint)(_nodes.Count - 1);
    }

    internal readonly JavaScriptBinaryValue GetValue(uint index) => new(_nodes![(int)index]);

    public uint BeginArray(int length) => Add(new JavaScriptNode(JavaScriptBinaryValueKind.Array) { Items = new JavaScriptNode?[length] });

    public uint BeginObject(int capacity) => Add(new JavaScriptNode(JavaScriptBinaryValueKind.Object)
    {
        Items = new JavaScriptNode?[capacity],
        Names = new string?[capacity],
    });

    public readonly void SetArrayItem(uint array, int index, uint item) => _nodes![(int)array].Items![index] = _nodes[(int)item];

    public readonly void SetObjectProperty(uint target, int slot, ReadOnlySpan<byte> utf8Name, uint value)
    {
        var node = _nodes![(int)target];
        node.Names![slot] = Encoding.UTF8.GetString(utf8Name);
        node.Items![slot] = _nodes[(int)value];
    }

    public uint WriteString(string? value) => value is null ? WriteNull() : Add(new JavaScriptNode(JavaScriptBinaryValueKind.String) { Text = value });

    public uint WriteNumber(double value) => Add(new JavaScriptNode(JavaScriptBinaryValueKind.Number) { Number = value });

    public uint WriteBoolean(bool value) => Add(new JavaScriptNode(JavaScriptBinaryValueKind.Boolean) { Boolean = value });

    public uint WriteNull() => Add(new JavaScriptNode(JavaScriptBinaryValueKind.Null));

    public uint WriteUndefined() => Add(new JavaScriptNode(JavaScriptBinaryValueKind.Undefined));

    public uint WriteHandle(JavaScriptObjectReference reference) => reference.IsEmpty
        ? WriteNull()
        : Add(new JavaScriptNode(JavaScriptBinaryValueKind.Handle) { Handle = reference.Id });

    public uint WriteJsonElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Undefined: return WriteUndefined();
            case JsonValueKind.Null: return WriteNull();
            case JsonValueKind.True:
            case JsonValueKind.False: return WriteBoolean(element.GetBoolean());
            case JsonValueKind.Number: return WriteNumber(element.GetDouble());
            case JsonValueKind.String: return WriteString(element.GetString());
            case JsonValueKind.Array:
            {
                var array = BeginArray(element.GetArrayLength());
                var index = 0;
                foreach (var item in element.EnumerateArray()) SetArrayItem(array, index++, WriteJsonElement(item));
                return array;
            }
            default:
            {
                var properties = element.EnumerateObject().ToArray();
                var target = BeginObject(properties.Length);
                for (var slot = 0; slot < properties.Length; slot++)
                    SetObjectProperty(target, slot, Encoding.UTF8.GetBytes(properties[slot].Name), WriteJsonElement(properties[slot].Value));
                return target;
            }
        }
    }
}

/// <summary>A value the page sent or received; default is a value that is not present.</summary>
public readonly struct JavaScriptBinaryValue
{
    private readonly JavaScriptNode? _node;

    internal JavaScriptBinaryValue(JavaScriptNode? node) => _node = node;

    internal JavaScriptNode? Node => _node;

    public JavaScriptBinaryValueKind Kind => _node?.Kind ?? JavaScriptBinaryValueKind.NotPresent;

    public int Count => Expect(JavaScriptBinaryValueKind.Array).Items!.Length;

    public JavaScriptBinaryValue GetArrayItem(int index)
    {
        var items = Expect(JavaScriptBinaryValueKind.Array).Items!;
        // A slot the sender never filled reads as undefined.
        return new JavaScriptBinaryValue(items[index] ?? new JavaScriptNode(JavaScriptBinaryValueKind.Undefined));
    }

    public string GetString() => Expect(JavaScriptBinaryValueKind.String).Text!;

    public double GetNumber() => Expect(JavaScriptBinaryValueKind.Number).Number;

    public bool GetBoolean() => Expect(JavaScriptBinaryValueKind.Boolean).Boolean;

    /// <summary>Null and undefined give the empty reference.</summary>
    public JavaScriptObjectReference GetHandle() => Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined
        ? default
        : new JavaScriptObjectReference(Expect(JavaScriptBinaryValueKind.Handle).Handle);

    public bool TryGetProperty(ReadOnlySpan<byte> utf8Name, out JavaScriptBinaryValue value)
    {
        var node = Expect(JavaScriptBinaryValueKind.Object);
        var name = Encoding.UTF8.GetString(utf8Name);
        var slot = Array.IndexOf(node.Names!, name);
        value = new JavaScriptBinaryValue(slot < 0 ? null : node.Items![slot]);
        return slot >= 0;
    }

    public JavaScriptBinaryValue GetRequiredProperty(ReadOnlySpan<byte> utf8Name) => TryGetProperty(utf8Name, out var value)
        ? value
        : throw new InvalidOperationException($"Required property '{Encoding.UTF8.GetString(utf8Name)}' is missing.");

    private JavaScriptNode Expect(JavaScriptBinaryValueKind kind) => _node?.Kind == kind
        ? _node
        : throw new InvalidOperationException($"Expected a JavaScript {kind} value, found {Kind}.");
}

public interface IJavaScriptObjectReferenceProvider
{
    JavaScriptObjectReference JavaScriptReference { get; }
}

public interface IJavaScriptBinaryArgumentsCodec<TArguments>
{
    static abstract uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in TArguments arguments);
}

public interface IJavaScriptBinaryCodec<TArguments, TResult> : IJavaScriptBinaryArgumentsCodec<TArguments>
{
    static abstract TResult DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker);
}

public interface IJavaScriptInvoker
{
    ValueTask ReleaseAsync(JavaScriptObjectReference reference, CancellationToken cancellationToken = default);
}

public interface IJavaScriptBinaryInvoker : IJavaScriptInvoker
{
    bool IsBinaryInteropAvailable { get; }

    ValueTask InvokeBinaryVoidAsync<TArguments, TCodec>(
        JavaScriptBinaryCallSite callSite,
        JavaScriptObjectReference target,
        TArguments arguments,
        CancellationToken cancellationToken = default)
        where TCodec : IJavaScriptBinaryArgumentsCodec<TArguments>;

    ValueTask<TResult> InvokeBinaryAsync<TArguments, TResult, TCodec>(
        JavaScriptBinaryCallSite callSite,
        JavaScriptObjectReference target,
        TArguments arguments,
        CancellationToken cancellationToken = default)
        where TCodec : IJavaScriptBinaryCodec<TArguments, TResult>;
}

public interface IJavaScriptBidirectionalInvoker : IJavaScriptInvoker
{
    /// <summary>The next call the page made into .NET; the callback pump dispatches them.</summary>
    internal ValueTask<JavaScriptPendingCallback> ReadCallbackAsync(CancellationToken cancellationToken);
}

public interface IJavaScriptBinaryBidirectionalInvoker : IJavaScriptBinaryInvoker, IJavaScriptBidirectionalInvoker
{
    ValueTask<JavaScriptObjectReference> RegisterBinaryCallbackTargetAsync(
        IJavaScriptBinaryCallbackTarget target,
        JavaScriptBinaryCallbackMethod[] methods,
        CancellationToken cancellationToken = default);
}

public interface IJavaScriptBinaryCallbackTarget
{
    ValueTask DispatchBinaryAsync(uint methodId, JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, CancellationToken cancellationToken);

    uint EncodeSynchronousResult(uint methodId, ref JavaScriptBinaryWriter writer, CancellationToken cancellationToken);
}

internal sealed record JavaScriptPendingCallback(
    IJavaScriptBinaryCallbackTarget Target,
    uint MethodId,
    JavaScriptBinaryValue Arguments,
    JavaScriptBinaryCallbackCompletion Completion);

/// <summary>Runs the page's calls into .NET, one at a time, until it is disposed.</summary>
public sealed class JavaScriptCallbackPump : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop;

    private JavaScriptCallbackPump(IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Completion = Task.Run(() => RunAsync(invoker, _stop.Token));
    }

    public Task Completion { get; }

    public static JavaScriptCallbackPump Start(IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken = default)
        => new(invoker, cancellationToken);

    private static async Task RunAsync(IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {
        while (true)
        {
            var call = await invoker.ReadCallbackAsync(cancellationToken).ConfigureAwait(false);
            // A failing handler fails only the page's call, not the pump.
            try { await call.Target.DispatchBinaryAsync(call.MethodId, call.Arguments, call.Completion, cancellationToken).ConfigureAwait(false); }
            catch (Exception error) { call.Completion.SetException(error); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { await Completion.ConfigureAwait(false); }
        finally { _stop.Dispose(); }
    }
}
