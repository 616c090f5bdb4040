/*
 * Two abstract adapter classes let JavaScript call C# methods through a binary callback channel.
 * Each one registers itself with an invoker together with a table that pairs callback names with
 * numeric IDs. Later, DispatchBinaryAsync receives a call by ID, reads the positional arguments
 * out of an array value and calls the abstract method that a subclass implements. Once the
 * returned ValueTask finishes, it signals a void completion. RegisterAsync must succeed before any
 * dispatch, and DisposeAsync releases the reference that registration produced; both steps share
 * the invoker and reference fields.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Interop
{
    /// <summary>
    /// A subclass supplies RequestDataAsync; JavaScript reaches it through the single callback
    /// "RequestData" with ID 0, which carries no arguments.
    /// </summary>
    public abstract class IxnorenSpreaderLineChartBridge : IJavaScriptBinaryCallbackTarget, IJavaScriptObjectReferenceProvider, IAsyncDisposable
    {
        /// <summary>
        /// Null until RegisterAsync sets it; dispatch requires it and disposal uses it to release
        /// the reference.
        /// </summary>
        private IJavaScriptBinaryBidirectionalInvoker? __sytaZaInvoker;
        /// <summary>
        /// Stays empty until registration completes and is reset to default after a release; an
        /// empty value is what marks the adapter as unregistered.
        /// </summary>
        private JavaScriptObjectReference __sytaZaReference;
        public abstract ValueTask RequestDataAsync(CancellationToken cancellationToken = default);
        /// <summary>Gets the reference passed to generated C# JavaScript binding methods.</summary>
        public JavaScriptObjectReference JavaScriptReference => __sytaZaReference;

        /// <summary>Registers the binary JavaScript-to-C# callback target and returns the JavaScript reference.</summary>
        public async ValueTask<JavaScriptObjectReference> RegisterAsync(IJavaScriptBinaryBidirectionalInvoker invoker, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(invoker);
            // A non-empty reference means this instance is already registered, so a second call
            // throws instead of registering it twice. If the registration call itself throws, the
            // reference stays empty, so RegisterAsync can be called again.
            if (!__sytaZaReference.IsEmpty)
            {
                throw new InvalidOperationException("This callback adapter is already registered.");
            }
            __sytaZaInvoker = invoker;
            // The ID given to each name here is the value DispatchBinaryAsync switches on, so the
            // table and the switch cases must stay in step.
            JavaScriptObjectReference reference = await invoker.RegisterBinaryCallbackTargetAsync(this, new JavaScriptBinaryCallbackMethod[] { new JavaScriptBinaryCallbackMethod("RequestData", 0U) }, cancellationToken).ConfigureAwait(false);
            __sytaZaReference = reference;
            return __sytaZaReference;
        }


        public async ValueTask DisposeAsync()
        {
            // Does nothing before registration or after an earlier release, so calling it twice is
            // harmless. The reference is cleared only after ReleaseAsync returns; if the release
            // throws, it stays set and a later call tries again.
            if (__sytaZaInvoker is not null && !__sytaZaReference.IsEmpty)
            {
                await __sytaZaInvoker.ReleaseAsync(__sytaZaReference).ConfigureAwait(false);
                __sytaZaReference = default;
            }
        }

        ValueTask IJavaScriptBinaryCallbackTarget.DispatchBinaryAsync(uint methodId, JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, CancellationToken cancellationToken)
        {
            // A call that arrives before RegisterAsync has stored the invoker throws here.
            IJavaScriptBinaryBidirectionalInvoker invoker = __sytaZaInvoker ?? throw new InvalidOperationException("The callback adapter is not registered.");
            // Arguments must come as an array even for a callback that takes none.
            if (arguments.Kind != JavaScriptBinaryValueKind.Array)
            {
                throw new InvalidDataException("Binary callback arguments must be an array.");
            }
            // An ID missing from the registration table throws MissingMethodException.
            switch (methodId)
            {
                case 0U:
                    return __SytaZaDispatchBinaryCallback0(arguments, completion, invoker, cancellationToken);
                default:
                    throw new MissingMethodException($"Unknown binary JavaScript callback method ID {methodId}.");
            }
        }

        /// <summary>
        /// Fast path: if the subclass task has already succeeded, its result is observed, the
        /// completion is signalled at once and an already completed task is returned, so no async
        /// state machine is created.
        /// </summary>
        private ValueTask __SytaZaDispatchBinaryCallback0(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
        {
            ValueTask pending = RequestDataAsync(cancellationToken);
            if (pending.IsCompletedSuccessfully)
            {
                pending.GetAwaiter().GetResult();
                completion.SetVoid();
                return ValueTask.CompletedTask;
            }
            // Otherwise the helper awaits the pending task. If that task faults or is cancelled,
            // the await rethrows, SetVoid is never reached and the exception travels through the
            // returned ValueTask.
            return __SytaZaAwaitBinaryCallback0(pending, completion);
        }

        /// <summary>
        /// ConfigureAwait(false) means SetVoid may run on whatever thread finished the task, not on
        /// the caller's context.
        /// </summary>
        private static async ValueTask __SytaZaAwaitBinaryCallback0(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
        {
            await pending.ConfigureAwait(false);
            completion.SetVoid();
        }

        /// <summary>
        /// This class offers no precomputed synchronous result, so this throws for every method ID.
        /// </summary>
        uint IJavaScriptBinaryCallbackTarget.EncodeSynchronousResult(uint methodId, ref JavaScriptBinaryWriter writer, CancellationToken cancellationToken)
        {
            throw new NotSupportedException($"Callback method {methodId} has no precomputed synchronous result.");
        }
    }
}

namespace MITEVEX.TradingView.Interop
{
    /// <summary>
    /// Same adapter pattern with three callbacks: "GetBars" with ID 0, "SubscribeBars" with ID 1
    /// and "UnsubscribeBars" with ID 2.
    /// </summary>
    public abstract class IxnorenSpreadCandleBridge : IJavaScriptBinaryCallbackTarget, IJavaScriptObjectReferenceProvider, IAsyncDisposable
    {
        private IJavaScriptBinaryBidirectionalInvoker? __sytaZaInvoker;
        private JavaScriptObjectReference __sytaZaReference;
        /// <summary>
        /// JavaScript passes the arguments in this order as array items 0 to 4: requestId, ticker,
        /// resolution, from and to.
        /// </summary>
        public abstract ValueTask GetBarsAsync(string requestId, string ticker, string resolution, double from, double to, CancellationToken cancellationToken = default);
        public abstract ValueTask SubscribeBarsAsync(string ticker, string resolution, string subscriberUid, CancellationToken cancellationToken = default);
        public abstract ValueTask UnsubscribeBarsAsync(string subscriberUid, CancellationToken cancellationToken = default);
        /// <summary>Gets the reference passed to generated C# JavaScript binding methods.</summary>
        public JavaScriptObjectReference JavaScriptReference => __sytaZaReference;

        /// <summary>Registers the binary JavaScript-to-C# callback target and returns the JavaScript reference.</summary>
        public async ValueTask<JavaScriptObjectReference> RegisterAsync(IJavaScriptBinaryBidirectionalInvoker invoker, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(invoker);
            if (!__sytaZaReference.IsEmpty)
            {
                throw new InvalidOperationException("This callback adapter is already registered.");
            }
            __sytaZaInvoker = invoker;
            // Each ID here must match a case in DispatchBinaryAsync; changing one without the
            // other sends calls to the wrong method.
            JavaScriptObjectReference reference = await invoker.RegisterBinaryCallbackTargetAsync(this, new JavaScriptBinaryCallbackMethod[] { new JavaScriptBinaryCallbackMethod("GetBars", 0U), new JavaScriptBinaryCallbackMethod("SubscribeBars", 1U), new JavaScriptBinaryCallbackMethod("UnsubscribeBars", 2U) }, cancellationToken).ConfigureAwait(false);
            __sytaZaReference = reference;
            return __sytaZaReference;
        }


        public async ValueTask DisposeAsync()
        {
            // As in the other adapter, the release only runs when both fields are set, and the
            // reference is cleared only after the release succeeds.
            if (__sytaZaInvoker is not null && !__sytaZaReference.IsEmpty)
            {
                await __sytaZaInvoker.ReleaseAsync(__sytaZaReference).ConfigureAwait(false);
                __sytaZaReference = default;
            }
        }

        ValueTask IJavaScriptBinaryCallbackTarget.DispatchBinaryAsync(uint methodId, JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, CancellationToken cancellationToken)
        {
            // Dispatch before registration throws, as it does when the argument value is not an
            // array.
            IJavaScriptBinaryBidirectionalInvoker invoker = __sytaZaInvoker ?? throw new InvalidOperationException("The callback adapter is not registered.");
            if (arguments.Kind != JavaScriptBinaryValueKind.Array)
            {
                throw new InvalidDataException("Binary callback arguments must be an array.");
            }
            switch (methodId)
            {
                case 0U:
                    return __SytaZaDispatchBinaryCallback0(arguments, completion, invoker, cancellationToken);
                case 1U:
                    return __SytaZaDispatchBinaryCallback1(arguments, completion, invoker, cancellationToken);
                case 2U:
                    return __SytaZaDispatchBinaryCallback2(arguments, completion, invoker, cancellationToken);
                default:
                    throw new MissingMethodException($"Unknown binary JavaScript callback method ID {methodId}.");
            }
        }

        /// <summary>
        /// Reads arguments by position, so JavaScript must send them in exactly this order. For
        /// example, ["r1", "T", "60", 1000, 2000] gives requestId "r1", ticker "T", resolution
        /// "60", from 1000 and to 2000. The three strings are read with GetString and the two
        /// numbers with GetNumber as doubles.
        /// </summary>
        private ValueTask __SytaZaDispatchBinaryCallback0(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
        {
            JavaScriptBinaryValue __p_raw_requestId = arguments.GetArrayItem(0);
            string requestId = __p_raw_requestId.GetString();
            JavaScriptBinaryValue __p_raw_ticker = arguments.GetArrayItem(1);
            string ticker = __p_raw_ticker.GetString();
            JavaScriptBinaryValue __p_raw_resolution = arguments.GetArrayItem(2);
            string resolution = __p_raw_resolution.GetString();
            JavaScriptBinaryValue __p_raw_from = arguments.GetArrayItem(3);
            double from = __p_raw_from.GetNumber();
            JavaScriptBinaryValue __p_raw_to = arguments.GetArrayItem(4);
            double to = __p_raw_to.GetNumber();
            ValueTask pending = GetBarsAsync(requestId, ticker, resolution, from, to, cancellationToken);
            // Synchronous success completes the callback inline; anything still pending goes to
            // the async helper.
            if (pending.IsCompletedSuccessfully)
            {
                pending.GetAwaiter().GetResult();
                completion.SetVoid();
                return ValueTask.CompletedTask;
            }
            return __SytaZaAwaitBinaryCallback0(pending, completion);
        }

        /// <summary>
        /// Items 0, 1 and 2 map to ticker, resolution and subscriberUid, in that order.
        /// </summary>
        private ValueTask __SytaZaDispatchBinaryCallback1(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
        {
            JavaScriptBinaryValue __p_raw_ticker = arguments.GetArrayItem(0);
            string ticker = __p_raw_ticker.GetString();
            JavaScriptBinaryValue __p_raw_resolution = arguments.GetArrayItem(1);
            string resolution = __p_raw_resolution.GetString();
            JavaScriptBinaryValue __p_raw_subscriberUid = arguments.GetArrayItem(2);
            string subscriberUid = __p_raw_subscriberUid.GetString();
            ValueTask pending = SubscribeBarsAsync(ticker, resolution, subscriberUid, cancellationToken);
            if (pending.IsCompletedSuccessfully)
            {
                pending.GetAwaiter().GetResult();
                completion.SetVoid();
                return ValueTask.CompletedTask;
            }
            return __SytaZaAwaitBinaryCallback1(pending, completion);
        }

        /// <summary>
        /// Only item 0, the subscriberUid, is read; it identifies which subscription to end.
        /// </summary>
        private ValueTask __SytaZaDispatchBinaryCallback2(JavaScriptBinaryValue arguments, JavaScriptBinaryCallbackCompletion completion, IJavaScriptBidirectionalInvoker invoker, CancellationToken cancellationToken)
        {
            JavaScriptBinaryValue __p_raw_subscriberUid = arguments.GetArrayItem(0);
            string subscriberUid = __p_raw_subscriberUid.GetString();
            ValueTask pending = UnsubscribeBarsAsync(subscriberUid, cancellationToken);
            if (pending.IsCompletedSuccessfully)
            {
                pending.GetAwaiter().GetResult();
                completion.SetVoid();
                return ValueTask.CompletedTask;
            }
            return __SytaZaAwaitBinaryCallback2(pending, completion);
        }

        /// <summary>
        /// The three await helpers are identical. Each is static and signals void completion only
        /// after its pending task succeeds.
        /// </summary>
        private static async ValueTask __SytaZaAwaitBinaryCallback0(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
        {
            await pending.ConfigureAwait(false);
            completion.SetVoid();
        }

        private static async ValueTask __SytaZaAwaitBinaryCallback1(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
        {
            await pending.ConfigureAwait(false);
            completion.SetVoid();
        }

        private static async ValueTask __SytaZaAwaitBinaryCallback2(ValueTask pending, JavaScriptBinaryCallbackCompletion completion)
        {
            await pending.ConfigureAwait(false);
            completion.SetVoid();
        }

        /// <summary>
        /// Every ID on this adapter throws, since none of its callbacks has a precomputed
        /// synchronous result.
        /// </summary>
        uint IJavaScriptBinaryCallbackTarget.EncodeSynchronousResult(uint methodId, ref JavaScriptBinaryWriter writer, CancellationToken cancellationToken)
        {
            throw new NotSupportedException($"Callback method {methodId} has no precomputed synchronous result.");
        }
    }
}
