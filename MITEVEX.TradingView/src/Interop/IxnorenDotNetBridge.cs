/*
 * Exposes ten asynchronous handlers to a JavaScript caller over a binary callback channel, with
 * subclasses supplying the handler bodies. RegisterAsync gives the invoker this object and a table
 * that pairs each method name with a numeric ID, then keeps the reference the invoker returns. For
 * each incoming call the invoker passes DispatchBinaryAsync an ID and an argument array. The
 * switch routes the call to a per-ID dispatcher, which reads the items by position, calls the
 * abstract handler and signals the completion object once the handler's ValueTask finishes. The
 * invoker field and the reference field are the shared state: dispatch needs the invoker, and
 * DisposeAsync releases the reference through it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Interop;

/// <summary>
/// Generated binary interoperability adapter for Ixnoren .NET callbacks. No runtime dynamic invocation is used.
/// </summary>
public abstract class IxnorenDotNetBridge : IJavaScriptBinaryCallbackTarget, IJavaScriptObjectReferenceProvider, IAsyncDisposable
{
    /// <summary>
    /// Set by RegisterAsync; while it is null, DispatchBinaryAsync throws InvalidOperationException
    /// instead of running any handler.
    /// </summary>
    private IJavaScriptBinaryBidirectionalInvoker? __sytaZaInvoker;
    /// <summary>
    /// Empty (IsEmpty) until registration returns and again after DisposeAsync; RegisterAsync
    /// checks this field, not the invoker, so an instance holds at most one registration at a time
    /// but can register again after disposal.
    /// </summary>
    private JavaScriptObjectReference __sytaZaReference;

    /// <summary>
    /// Handlers that subclasses implement; each returns no value to JavaScript. The parameter order
    /// must match the array positions the dispatchers read. A handler that throws or faults makes
    /// the dispatch task fail, and completion.SetVoid is then not called.
    /// </summary>
    public abstract ValueTask CancelOrderAsync(string requestId, string orderId, CancellationToken cancellationToken = default);
    public abstract ValueTask ClosePositionAsync(string requestId, string positionId, CancellationToken cancellationToken = default);
    public abstract ValueTask ExecuteTradingViewPersistenceCommandAsync(string requestId, string operation, string payloadJson, CancellationToken cancellationToken = default);
    public abstract ValueTask GetBarsAsync(string symbol, string resolution, double from, double to, string requestId, CancellationToken cancellationToken = default);
    public abstract ValueTask ModifyOrderPriceAsync(string requestId, string orderId, double requestedPrice, CancellationToken cancellationToken = default);
    public abstract ValueTask MoveTicketPreviewLinePriceAsync(string lineId, double requestedPrice, CancellationToken cancellationToken = default);
    public abstract ValueTask MoveTicketPreviewPriceAsync(double requestedPrice, CancellationToken cancellationToken = default);
    public abstract ValueTask RequestTradingStateAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// requestId is the only optional parameter: it stays default when the fourth item is missing
    /// or undefined, and is wrapped, even when null, when the fourth item is supplied (see
    /// dispatcher 8).
    /// </summary>
    public abstract ValueTask SubscribeBarsAsync(string symbol, string resolution, string subscriberUid, JavaScriptOptional<double?> requestId, CancellationToken cancellationToken = default);
    public abstract ValueTask UnsubscribeBarsAsync(string subscriberUid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the stored reference for IJavaScriptObjectReferenceProvider; it is empty before
    /// registration finishes and after DisposeAsync.
    /// </summary>
    public JavaScriptObjectReference JavaScriptReference => __sytaZaReference;

    /// <summary>
    /// Registers this instance and returns the reference the invoker produced, which is also kept
    /// for JavaScriptReference and DisposeAsync.
    /// </summary>
    public async ValueTask<JavaScriptObjectReference> RegisterAsync(IJavaScriptBinaryBidirectionalInvoker invoker, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoker);
        // A second registration while the first is live would leave two references for one object,
        // so it is refused here before the invoker is touched.
        if (!__sytaZaReference.IsEmpty)
        {
            throw new InvalidOperationException("This callback adapter is already registered.");
        }

        // Assigned before the await, so a dispatch that arrives while registration is still
        // running already finds an invoker.
        __sytaZaInvoker = invoker;
        // Each entry pairs a name with the ID that DispatchBinaryAsync switches on. IDs 0 to 9
        // follow the alphabetical order of the handlers, and every entry returns Void. Adding a
        // handler needs an entry here, a switch arm and a dispatcher, all with the same ID.
        var reference = await invoker.RegisterBinaryCallbackTargetAsync(this, new JavaScriptBinaryCallbackMethod[]
        {
            new JavaScriptBinaryCallbackMethod(
                "CancelOrder",
                0,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "ClosePosition",
                1,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "ExecuteTradingViewPersistenceCommand",
                2,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "GetBars",
                3,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "ModifyOrderPrice",
                4,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "MoveTicketPreviewLinePrice",
                5,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "MoveTicketPreviewPrice",
                6,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "RequestTradingState",
                7,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "SubscribeBars",
                8,
                JavaScriptCallbackReturnKind.Void,
                false),
            new JavaScriptBinaryCallbackMethod(
                "UnsubscribeBars",
                9,
                JavaScriptCallbackReturnKind.Void,
                false)
        }, cancellationToken).ConfigureAwait(false);
        // Stored only after the invoker returns; if registration throws or is cancelled, the
        // reference stays empty and RegisterAsync may be called again.
        __sytaZaReference = reference;
        return __sytaZaReference;
    }

    /// <summary>
    /// Releases the registration through the invoker that created it; a call before registration or
    /// a repeated call does nothing, because the reference is empty then.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (__sytaZaInvoker is not null && !__sytaZaReference.IsEmpty)
        {
            await __sytaZaInvoker.ReleaseAsync(__sytaZaReference).ConfigureAwait(false);
            // Cleared only after ReleaseAsync completes, so if the release throws, the reference
            // is kept and a later DisposeAsync tries again.
            __sytaZaReference = default;
        }
    }

    /// <summary>
    /// Not async, so a missing invoker, a non-array argument or an unknown ID throws straight to
    /// the invoker instead of faulting the returned task. Otherwise the returned ValueTask
    /// completes when the chosen handler does.
    /// </summary>
    ValueTask IJavaScriptBinaryCallbackTarget.DispatchBinaryAsync(uint methodId, JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, CancellationToken cancellationToken)
    {
        var invoker = __sytaZaInvoker ?? throw new InvalidOperationException("The callback adapter is not registered.");
        // The arguments arrive as a single binary value whose Kind must mark the start of an
        // array; a bare string or number is rejected before any handler runs.
        if (arguments.Kind != JavaScriptBinaryValueKind.ArrayBegin)
        {
            throw new InvalidDataException("Binary callback arguments must be an array.");
        }

        // An ID outside 0 to 9, for example 10, reaches the default arm and throws
        // MissingMethodException; the IDs must stay in step with the table in RegisterAsync.
        return methodId switch
        {
            0 => __SytaZaDispatchBinaryCallback0(arguments, completion, invoker, cancellationToken),
            1 => __SytaZaDispatchBinaryCallback1(arguments, completion, invoker, cancellationToken),
            2 => __SytaZaDispatchBinaryCallback2(arguments, completion, invoker, cancellationToken),
            3 => __SytaZaDispatchBinaryCallback3(arguments, completion, invoker, cancellationToken),
            4 => __SytaZaDispatchBinaryCallback4(arguments, completion, invoker, cancellationToken),
            5 => __SytaZaDispatchBinaryCallback5(arguments, completion, invoker, cancellationToken),
            6 => __SytaZaDispatchBinaryCallback6(arguments, completion, invoker, cancellationToken),
            7 => __SytaZaDispatchBinaryCallback7(arguments, completion, invoker, cancellationToken),
            8 => __SytaZaDispatchBinaryCallback8(arguments, completion, invoker, cancellationToken),
            9 => __SytaZaDispatchBinaryCallback9(arguments, completion, invoker, cancellationToken),
            _ => throw new MissingMethodException($"Unknown binary JavaScript callback method ID {methodId}.")
        };
    }

    /// <summary>
    /// Dispatchers 0 to 9 share one pattern: read each item by position with the getter for its
    /// declared type, call the handler, then finish at once or hand the pending task to the
    /// matching await helper. Only dispatcher 8 compares positions with Count; the others leave a
    /// short array to GetArrayItem.
    /// </summary>
    private ValueTask __SytaZaDispatchBinaryCallback0(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        // Items 0 and 1 become requestId and orderId; if the handler parameters are reordered
        // without changing these indices, the two strings are swapped.
        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        string requestId = __sytaZa_argument0.GetString();
        var __sytaZa_argument1 = arguments.GetArrayItem(1);
        string orderId = __sytaZa_argument1.GetString();
        var __sytaZa_pending = CancelOrderAsync(requestId, orderId, cancellationToken);
        // Fast path: a handler that has already finished successfully is completed here without
        // creating an async state machine.
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            // GetResult still consumes the completed ValueTask, because a ValueTask should be
            // consumed exactly once; the await helper consumes it on the slow path instead.
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        // Pending, faulted or cancelled handlers go to the helper, where a fault comes out of the
        // returned task as an exception and SetVoid is skipped.
        return __SytaZaAwaitBinaryCallback0(__sytaZa_pending, completion);
    }

    /// <summary>
    /// Static because it needs only the pending task and the completion object;
    /// ConfigureAwait(false) lets SetVoid run on whichever thread finishes the handler.
    /// </summary>
    private static async ValueTask __SytaZaAwaitBinaryCallback0(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback1(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        string requestId = __sytaZa_argument0.GetString();
        var __sytaZa_argument1 = arguments.GetArrayItem(1);
        // The same two-string layout as CancelOrder, with the second item read as the position ID.
        string positionId = __sytaZa_argument1.GetString();
        var __sytaZa_pending = ClosePositionAsync(requestId, positionId, cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback1(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback1(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback2(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        string requestId = __sytaZa_argument0.GetString();
        var __sytaZa_argument1 = arguments.GetArrayItem(1);
        // All three items are read as strings, including payloadJson, which is passed on unparsed.
        string operation = __sytaZa_argument1.GetString();
        var __sytaZa_argument2 = arguments.GetArrayItem(2);
        string payloadJson = __sytaZa_argument2.GetString();
        var __sytaZa_pending = ExecuteTradingViewPersistenceCommandAsync(requestId, operation, payloadJson, cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback2(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback2(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback3(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        string symbol = __sytaZa_argument0.GetString();
        var __sytaZa_argument1 = arguments.GetArrayItem(1);
        string resolution = __sytaZa_argument1.GetString();
        var __sytaZa_argument2 = arguments.GetArrayItem(2);
        // from and to are read as doubles, JavaScript's number type; for example ["X", "60", 10,
        // 20, "r1"] gives from = 10 and to = 20.
        double from = __sytaZa_argument2.GetNumber();
        var __sytaZa_argument3 = arguments.GetArrayItem(3);
        double to = __sytaZa_argument3.GetNumber();
        var __sytaZa_argument4 = arguments.GetArrayItem(4);
        // requestId comes fifth here, unlike the order and position handlers, where it is item 0.
        string requestId = __sytaZa_argument4.GetString();
        var __sytaZa_pending = GetBarsAsync(symbol, resolution, from, to, requestId, cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback3(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback3(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback4(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        string requestId = __sytaZa_argument0.GetString();
        var __sytaZa_argument1 = arguments.GetArrayItem(1);
        string orderId = __sytaZa_argument1.GetString();
        var __sytaZa_argument2 = arguments.GetArrayItem(2);
        // Same layout as CancelOrder, plus the price read as a number at index 2.
        double requestedPrice = __sytaZa_argument2.GetNumber();
        var __sytaZa_pending = ModifyOrderPriceAsync(requestId, orderId, requestedPrice, cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback4(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback4(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback5(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        string lineId = __sytaZa_argument0.GetString();
        var __sytaZa_argument1 = arguments.GetArrayItem(1);
        // Two items: the line ID as a string, then the price as a number.
        double requestedPrice = __sytaZa_argument1.GetNumber();
        var __sytaZa_pending = MoveTicketPreviewLinePriceAsync(lineId, requestedPrice, cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback5(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback5(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback6(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        // A single numeric item at index 0; any further items in the array are not read.
        double requestedPrice = __sytaZa_argument0.GetNumber();
        var __sytaZa_pending = MoveTicketPreviewPriceAsync(requestedPrice, cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback6(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback6(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback7(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        // Takes no arguments, so nothing is read from the array and its length is never checked.
        var __sytaZa_pending = RequestTradingStateAsync(cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback7(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback7(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback8(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        string symbol = __sytaZa_argument0.GetString();
        var __sytaZa_argument1 = arguments.GetArrayItem(1);
        string resolution = __sytaZa_argument1.GetString();
        var __sytaZa_argument2 = arguments.GetArrayItem(2);
        // The first three items are required strings; only the fourth may be absent.
        string subscriberUid = __sytaZa_argument2.GetString();
        // default means the argument was not supplied, and the handler sees it when the array has
        // three items or the fourth is undefined.
        JavaScriptOptional<double?> requestId = default;
        // With ["s", "r", "u"], Count is 3, so index 3 is never read and requestId stays default.
        if (3 < arguments.Count)
        {
            var __sytaZa_argument3 = arguments.GetArrayItem(3);
            // An explicit undefined is treated the same as a missing item, leaving requestId at
            // default.
            if (__sytaZa_argument3.Kind != JavaScriptBinaryValueKind.Undefined)
            {
                double? __sytaZa_optional;
                // A null item becomes a wrapped null, so the handler can tell an explicit null
                // from an omitted argument; a number such as 7 becomes a wrapped 7.0.
                if (__sytaZa_argument3.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined)
                {
                    __sytaZa_optional = null;
                }
                else
                {
                    double __sytaZa_unwrapped = __sytaZa_argument3.GetNumber();
                    __sytaZa_optional = __sytaZa_unwrapped;
                }
                requestId = new JavaScriptOptional<double?>(__sytaZa_optional);
            }
        }
        var __sytaZa_pending = SubscribeBarsAsync(symbol, resolution, subscriberUid, requestId, cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback8(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback8(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    private ValueTask __SytaZaDispatchBinaryCallback9(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
    {

        var __sytaZa_argument0 = arguments.GetArrayItem(0);
        // A single string item, passed on as the subscriber ID.
        string subscriberUid = __sytaZa_argument0.GetString();
        var __sytaZa_pending = UnsubscribeBarsAsync(subscriberUid, cancellationToken);
        if (__sytaZa_pending.IsCompletedSuccessfully)
        {
            __sytaZa_pending.GetAwaiter().GetResult();
            completion.SetVoid();
            return ValueTask.CompletedTask;
        }

        return __SytaZaAwaitBinaryCallback9(__sytaZa_pending, completion);
    }

    private static async ValueTask __SytaZaAwaitBinaryCallback9(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
    {
        await pending.ConfigureAwait(false);
        completion.SetVoid();
    }

    /// <summary>
    /// This adapter encodes no synchronous results: any call throws NotSupportedException naming
    /// the method ID, and results are reported only through the completion object given to
    /// DispatchBinaryAsync.
    /// </summary>
    uint IJavaScriptBinaryCallbackTarget.EncodeSynchronousResult(uint methodId, ref JavaScriptBinaryWriter writer, CancellationToken cancellationToken) => throw new NotSupportedException($"Callback method {methodId} has no precomputed synchronous result.");
}
