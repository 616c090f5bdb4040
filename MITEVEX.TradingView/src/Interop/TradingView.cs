/*
 * Gives typed asynchronous access to browser globals and to a chart widget object over the binary
 * interop transport of SytaZa.JavaScript.Interop. TradingViewGlobals reads global properties and
 * wraps each returned handle in a host or widget type. Three of its getters read window and one
 * reads tvWidget. TradingViewWidget then makes method calls against the reference it wraps. Every
 * public call first checks that the invoker supports binary interop and that it is available, then
 * passes a static call site, an optional argument struct and a codec struct to the invoker. The
 * widget's reference stays live until DisposeAsync releases it.
 */
using System.Text.Json;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Interop;

/// <summary>
/// Holds one getter per global read. Each getter is paired with a call site describing the
/// GlobalGet and a codec that builds the empty argument array and wraps the result handle.
/// </summary>
public static class TradingViewGlobals
{
    /// <summary>
    /// Gets window from the global object.
    /// </summary>
    /// <param name="invoker">The JavaScript interop invoker.</param>
    /// <param name="cancellationToken">A token that can cancel the operation.</param>
    /// <returns>The typed JavaScript object representation of the getSpreadCandleChartWindow() value.</returns>
    public static ValueTask<IxnorenSpreadCandleChartHost> GetSpreadCandleChartWindowAsync(
        IJavaScriptInvoker invoker,
        CancellationToken cancellationToken = default)
    {
        // Runs before the transport checks, so a null invoker raises ArgumentNullException rather
        // than NotSupportedException.
        ArgumentNullException.ThrowIfNull(invoker);
        // The pattern match rejects invokers that lack the binary interface and binds
        // binaryInvoker for the call below.
        if (invoker is not IJavaScriptBinaryInvoker binaryInvoker) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }
        // An invoker can implement the binary interface yet report it unavailable at run time.
        // Both cases fail with the same message.
        if (!binaryInvoker.IsBinaryInteropAvailable) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }

        // Nothing is sent as arguments, so the target reference and argument value are left
        // default. The call site alone names the global to read, and the codec wraps the handle
        // that comes back.
        return binaryInvoker.InvokeBinaryAsync<JavaScriptBinaryVoid, IxnorenSpreadCandleChartHost, __SytaZaBinaryGetSpreadCandleChartWindowAsyncGlobalCodec>(__SytaZaBinaryGetSpreadCandleChartWindowAsyncGlobalCallSite,
            default,
            default,
            cancellationToken);
    }

    /// <summary>
    /// Gets window from the global object.
    /// </summary>
    /// <param name="invoker">The JavaScript interop invoker.</param>
    /// <param name="cancellationToken">A token that can cancel the operation.</param>
    /// <returns>The typed JavaScript object representation of the getSpreaderLineChartWindow() value.</returns>
    public static ValueTask<IxnorenSpreaderLineChartHost> GetSpreaderLineChartWindowAsync(
        IJavaScriptInvoker invoker,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoker);
        if (invoker is not IJavaScriptBinaryInvoker binaryInvoker) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }
        if (!binaryInvoker.IsBinaryInteropAvailable) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }

        // Reads the same window global as GetSpreadCandleChartWindowAsync. Only the codec differs,
        // wrapping the handle in IxnorenSpreaderLineChartHost instead.
        return binaryInvoker.InvokeBinaryAsync<JavaScriptBinaryVoid, IxnorenSpreaderLineChartHost, __SytaZaBinaryGetSpreaderLineChartWindowAsyncGlobalCodec>(__SytaZaBinaryGetSpreaderLineChartWindowAsyncGlobalCallSite,
            default,
            default,
            cancellationToken);
    }

    /// <summary>
    /// Gets window from the global object.
    /// </summary>
    /// <param name="invoker">The JavaScript interop invoker.</param>
    /// <param name="cancellationToken">A token that can cancel the operation.</param>
    /// <returns>The typed JavaScript object representation of the getWindow() value.</returns>
    public static ValueTask<TradingViewHost> GetWindowAsync(
        IJavaScriptInvoker invoker,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoker);
        if (invoker is not IJavaScriptBinaryInvoker binaryInvoker) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }
        if (!binaryInvoker.IsBinaryInteropAvailable) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }

        // A third view of window: the same GlobalGet, with the handle wrapped in TradingViewHost.
        // Callers pick the wrapper type by picking the getter.
        return binaryInvoker.InvokeBinaryAsync<JavaScriptBinaryVoid, TradingViewHost, __SytaZaBinaryGetWindowAsyncGlobalCodec>(__SytaZaBinaryGetWindowAsyncGlobalCallSite,
            default,
            default,
            cancellationToken);
    }

    /// <summary>
    /// Gets tvWidget from the global object.
    /// </summary>
    /// <param name="invoker">The JavaScript interop invoker.</param>
    /// <param name="cancellationToken">A token that can cancel the operation.</param>
    /// <returns>The typed JavaScript object representation of the getWidget() value.</returns>
    public static ValueTask<TradingViewWidget?> GetWidgetAsync(
        IJavaScriptInvoker invoker,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoker);
        if (invoker is not IJavaScriptBinaryInvoker binaryInvoker) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }
        if (!binaryInvoker.IsBinaryInteropAvailable) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }

        // The result is nullable because the codec maps an undefined or null tvWidget to null
        // instead of wrapping a handle. The three window getters have no such case.
        return binaryInvoker.InvokeBinaryAsync<JavaScriptBinaryVoid, TradingViewWidget?, __SytaZaBinaryGetWidgetAsyncGlobalCodec>(__SytaZaBinaryGetWidgetAsyncGlobalCallSite,
            default,
            default,
            cancellationToken);
    }

    /// <summary>
    /// Call sites are static readonly, so each is built once when the class is initialized and
    /// reused by every call. Handle result mode makes the returned value arrive as a handle, which
    /// DecodeResult reads with GetHandle.
    /// </summary>
    private static readonly JavaScriptBinaryCallSite __SytaZaBinaryGetSpreadCandleChartWindowAsyncGlobalCallSite = new JavaScriptBinaryCallSite(
        operation: JavaScriptBinaryOperation.GlobalGet,
        propertyName: "window",
        resultMode: JavaScriptBinaryResultMode.Handle,
        flags: JavaScriptBinaryCallFlags.None);

    /// <summary>
    /// Same content as the previous call site. Each getter keeps its own instance.
    /// </summary>
    private static readonly JavaScriptBinaryCallSite __SytaZaBinaryGetSpreaderLineChartWindowAsyncGlobalCallSite = new JavaScriptBinaryCallSite(
        operation: JavaScriptBinaryOperation.GlobalGet,
        propertyName: "window",
        resultMode: JavaScriptBinaryResultMode.Handle,
        flags: JavaScriptBinaryCallFlags.None);

    private static readonly JavaScriptBinaryCallSite __SytaZaBinaryGetWindowAsyncGlobalCallSite = new JavaScriptBinaryCallSite(
        operation: JavaScriptBinaryOperation.GlobalGet,
        propertyName: "window",
        resultMode: JavaScriptBinaryResultMode.Handle,
        flags: JavaScriptBinaryCallFlags.None);

    /// <summary>
    /// Reads tvWidget instead of window. It is still requested as a handle; null and undefined are
    /// handled in the codec, not here.
    /// </summary>
    private static readonly JavaScriptBinaryCallSite __SytaZaBinaryGetWidgetAsyncGlobalCallSite = new JavaScriptBinaryCallSite(
        operation: JavaScriptBinaryOperation.GlobalGet,
        propertyName: "tvWidget",
        resultMode: JavaScriptBinaryResultMode.Handle,
        flags: JavaScriptBinaryCallFlags.None);

    /// <summary>
    /// The invoker reaches these static members through the codec's generic type parameter, so the
    /// struct itself is never instantiated by this code.
    /// </summary>
    private readonly struct __SytaZaBinaryGetSpreadCandleChartWindowAsyncGlobalCodec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, IxnorenSpreadCandleChartHost>, IJavaScriptBinaryArgumentsCodec<JavaScriptBinaryVoid>
    {
        public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in JavaScriptBinaryVoid arguments)
        {
            // BeginArray(0) creates an empty argument array, and the id it returns is what is
            // handed back as the arguments root.
            return writer.BeginArray(0);
        }

        public static IxnorenSpreadCandleChartHost DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
        {
            // GetHandle is called without checking the value kind, unlike the tvWidget codec, so
            // this path expects window to be an object.
            return new IxnorenSpreadCandleChartHost(invoker!, value.GetHandle());
        }
    }

    private readonly struct __SytaZaBinaryGetSpreaderLineChartWindowAsyncGlobalCodec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, IxnorenSpreaderLineChartHost>, IJavaScriptBinaryArgumentsCodec<JavaScriptBinaryVoid>
    {
        public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in JavaScriptBinaryVoid arguments)
        {
            return writer.BeginArray(0);
        }

        public static IxnorenSpreaderLineChartHost DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
        {
            return new IxnorenSpreaderLineChartHost(invoker!, value.GetHandle());
        }
    }

    private readonly struct __SytaZaBinaryGetWindowAsyncGlobalCodec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, TradingViewHost>, IJavaScriptBinaryArgumentsCodec<JavaScriptBinaryVoid>
    {
        public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in JavaScriptBinaryVoid arguments)
        {
            return writer.BeginArray(0);
        }

        public static TradingViewHost DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
        {
            return new TradingViewHost(invoker!, value.GetHandle());
        }
    }

    private readonly struct __SytaZaBinaryGetWidgetAsyncGlobalCodec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, TradingViewWidget?>, IJavaScriptBinaryArgumentsCodec<JavaScriptBinaryVoid>
    {
        public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in JavaScriptBinaryVoid arguments)
        {
            return writer.BeginArray(0);
        }

        public static TradingViewWidget? DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
        {
            // Example: if tvWidget was never assigned, Kind is Undefined and the result is null.
            // If it holds an object, a widget wrapping that handle is returned, and the caller
            // then owns its release through DisposeAsync.
            return value.Kind is JavaScriptBinaryValueKind.Undefined or JavaScriptBinaryValueKind.Null ? null : new TradingViewWidget(invoker!, value.GetHandle());
        }
    }
}

/// <summary>
/// Wraps a reference to the chart widget object. Every method targets that reference, and
/// DisposeAsync releases it on the JavaScript side.
/// </summary>
public sealed class TradingViewWidget : IJavaScriptObjectReferenceProvider, IAsyncDisposable
{
    /// <summary>
    /// Kept as the general interface. Binary support is checked on each call, not once in the
    /// constructor.
    /// </summary>
    private readonly IJavaScriptInvoker __sytaZaInvoker;
    private readonly JavaScriptObjectReference __sytaZaReference;

    /// <summary>
    /// Internal, so within this assembly the tvWidget codec creates instances directly. Code
    /// outside the assembly goes through FromReference.
    /// </summary>
    internal TradingViewWidget(IJavaScriptInvoker invoker, JavaScriptObjectReference reference)
    {
        __sytaZaInvoker = invoker;
        __sytaZaReference = reference;
    }

    /// <summary>
    /// Gets the JavaScript object reference wrapped by this instance.
    /// </summary>
    public JavaScriptObjectReference JavaScriptReference => __sytaZaReference;

    /// <summary>
    /// Exposes the same field as JavaScriptReference for use inside this assembly.
    /// </summary>
    internal JavaScriptObjectReference __SytaZaReference => __sytaZaReference;

    /// <summary>
    /// Releases the underlying JavaScript object reference.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public ValueTask DisposeAsync()
    {
        // Releases with no cancellation token. FromReference can put several wrappers around one
        // reference, and disposing any of them releases the reference they all share.
        return __sytaZaInvoker.ReleaseAsync(__sytaZaReference, default);
    }

    /// <summary>
    /// Creates a typed wrapper around an existing JavaScript object reference.
    /// </summary>
    /// <param name="invoker">The JavaScript interop invoker.</param>
    /// <param name="reference">The JavaScript object reference.</param>
    /// <returns>The typed JavaScript object representation.</returns>
    public static TradingViewWidget FromReference(IJavaScriptInvoker invoker, JavaScriptObjectReference reference)
    {
        // Nothing here checks what the reference points at. The new wrapper takes over the same
        // release duty as one built by the codec.
        return new TradingViewWidget(invoker, reference);
    }

    /// <summary>
    /// Calls applyOverrides().
    /// </summary>
    /// <param name="overrides">The scalar JSON value shared with the TypeScript declaration.</param>
    /// <param name="cancellationToken">A token that can cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public ValueTask ApplyOverridesAsync(JsonElement overrides, CancellationToken cancellationToken = default)
    {
        // A null invoker also ends up here. The as cast yields null, so the call throws
        // NotSupportedException rather than a null-reference error.
        var __sytaZaBinaryInvoker = __sytaZaInvoker as IJavaScriptBinaryInvoker;
        if (__sytaZaBinaryInvoker is null) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }
        if (!__sytaZaBinaryInvoker.IsBinaryInteropAvailable) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }

        // Passing the widget reference as target makes this a method call on that object. The
        // overrides travel in the argument struct and are encoded by the codec.
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryApplyOverrides0Arguments, __SytaZaBinaryApplyOverrides0Codec>(__SytaZaBinaryApplyOverrides0CallSite,
            __sytaZaReference,
            new __SytaZaBinaryApplyOverrides0Arguments(overrides),
            cancellationToken);
    }

    /// <summary>
    /// Calls chartReady().
    /// </summary>
    /// <param name="cancellationToken">A token that can cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public ValueTask ChartReadyAsync(CancellationToken cancellationToken = default)
    {
        var __sytaZaBinaryInvoker = __sytaZaInvoker as IJavaScriptBinaryInvoker;
        if (__sytaZaBinaryInvoker is null) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }
        if (!__sytaZaBinaryInvoker.IsBinaryInteropAvailable) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }

        // chartReady takes no arguments, so the argument value is default. Its call site is the
        // only one here flagged ReturnsPromise.
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<JavaScriptBinaryVoid, __SytaZaBinaryChartReady0Codec>(__SytaZaBinaryChartReady0CallSite,
            __sytaZaReference,
            default,
            cancellationToken);
    }

    /// <summary>
    /// Calls onChartReady().
    /// </summary>
    /// <param name="callback">A typed JavaScript function reference representing JavaScript function ().</param>
    /// <param name="cancellationToken">A token that can cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public ValueTask OnChartReadyAsync(JavaScriptFunctionReference callback, CancellationToken cancellationToken = default)
    {
        var __sytaZaBinaryInvoker = __sytaZaInvoker as IJavaScriptBinaryInvoker;
        if (__sytaZaBinaryInvoker is null) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }
        if (!__sytaZaBinaryInvoker.IsBinaryInteropAvailable) { throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport."); }

        // The callback is sent by its JavaScript handle, so the widget receives the function
        // object the reference already points to.
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnChartReady0Arguments, __SytaZaBinaryOnChartReady0Codec>(__SytaZaBinaryOnChartReady0CallSite,
            __sytaZaReference,
            new __SytaZaBinaryOnChartReady0Arguments(callback),
            cancellationToken);
    }

    /// <summary>
    /// Void result mode: applyOverrides is called for its effect, and its codec ignores whatever
    /// value comes back.
    /// </summary>
    private static readonly JavaScriptBinaryCallSite __SytaZaBinaryApplyOverrides0CallSite = new JavaScriptBinaryCallSite(
        operation: JavaScriptBinaryOperation.MethodCall,
        methodName: "applyOverrides",
        resultMode: JavaScriptBinaryResultMode.Void,
        flags: JavaScriptBinaryCallFlags.None);

    /// <summary>
    /// Unlike the other two widget call sites, this one carries ReturnsPromise, marking
    /// chartReady's JavaScript result as a promise.
    /// </summary>
    private static readonly JavaScriptBinaryCallSite __SytaZaBinaryChartReady0CallSite = new JavaScriptBinaryCallSite(
        operation: JavaScriptBinaryOperation.MethodCall,
        methodName: "chartReady",
        resultMode: JavaScriptBinaryResultMode.Void,
        flags: JavaScriptBinaryCallFlags.ReturnsPromise);

    private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnChartReady0CallSite = new JavaScriptBinaryCallSite(
        operation: JavaScriptBinaryOperation.MethodCall,
        methodName: "onChartReady",
        resultMode: JavaScriptBinaryResultMode.Void,
        flags: JavaScriptBinaryCallFlags.None);

    /// <summary>
    /// Carries the single overrides value from ApplyOverridesAsync to the codec, which receives it
    /// as an in parameter.
    /// </summary>
    private readonly record struct __SytaZaBinaryApplyOverrides0Arguments(JsonElement Overrides);

    private readonly struct __SytaZaBinaryApplyOverrides0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryApplyOverrides0Arguments, JavaScriptBinaryVoid>, IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryApplyOverrides0Arguments>
    {
        public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryApplyOverrides0Arguments arguments)
        {
            // Order matters: the one-slot array is begun first, the JSON value is written as its
            // own node, then that node's id is stored at index 0.
            var __sytaZaArgsRoot = writer.BeginArray(1);
            // WriteJsonElement encodes whatever JSON the element holds, object or scalar, with no
            // inspection in this method.
            var __sytaZaItem0 = writer.WriteJsonElement(arguments.Overrides);
            writer.SetArrayItem(__sytaZaArgsRoot, 0, __sytaZaItem0);
            return __sytaZaArgsRoot;
        }

        public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
        {
            // With Void result mode there is no result to read, so default is returned as the
            // empty result.
            return default;
        }
    }

    private readonly struct __SytaZaBinaryChartReady0Codec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, JavaScriptBinaryVoid>, IJavaScriptBinaryArgumentsCodec<JavaScriptBinaryVoid>
    {
        public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in JavaScriptBinaryVoid arguments)
        {
            return writer.BeginArray(0);
        }

        public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
        {
            return default;
        }
    }

    /// <summary>
    /// Holds the callback reference so the codec can reach its handle.
    /// </summary>
    private readonly record struct __SytaZaBinaryOnChartReady0Arguments(JavaScriptFunctionReference Callback);

    private readonly struct __SytaZaBinaryOnChartReady0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnChartReady0Arguments, JavaScriptBinaryVoid>, IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnChartReady0Arguments>
    {
        public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnChartReady0Arguments arguments)
        {
            var __sytaZaArgsRoot = writer.BeginArray(1);
            // Callback.Reference is written as a handle, not serialized. The JavaScript side gets
            // the function object itself.
            var __sytaZaItem0 = writer.WriteHandle(arguments.Callback.Reference);
            writer.SetArrayItem(__sytaZaArgsRoot, 0, __sytaZaItem0);
            return __sytaZaArgsRoot;
        }

        public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
        {
            // onChartReady is called only for its effect, so any return value is dropped.
            return default;
        }
    }
}
