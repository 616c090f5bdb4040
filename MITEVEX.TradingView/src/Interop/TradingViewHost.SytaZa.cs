/*
 * Wraps one JavaScript object reference and exposes its members as async .NET methods over a
 * binary interop transport. Each public method checks that the invoker offers binary calls. It
 * then packs its parameters into a private arguments record and passes that record, a static call
 * site naming the JavaScript member, and the held reference to the binary invoker. The codec type
 * given as a generic argument supplies static EncodeArguments, which lays the record out as a
 * positional array, and DecodeResult. Only the dotnetBridge getter's codec reads the reply; the
 * others discard it. The invoker and reference are set at construction and shared by every call.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Interop {
    /// <summary>
    /// Holds no mutable state: both fields are readonly, so concurrent calls share the same invoker
    /// and target reference. Whether overlapping calls are allowed depends on the invoker.
    /// </summary>
    public sealed class TradingViewHost : IJavaScriptObjectReferenceProvider, global::System.IAsyncDisposable {
        /// <summary>
        /// Stored as the general invoker interface. Every call re-tests it for
        /// IJavaScriptBinaryInvoker, so a host built with a non-binary invoker can be constructed
        /// and disposed but fails on every member call.
        /// </summary>
        private readonly IJavaScriptInvoker __sytaZaInvoker;
        /// <summary>
        /// The JavaScript object every call site is applied to. It is passed as the target of each
        /// invoke and handed to ReleaseAsync on dispose.
        /// </summary>
        private readonly JavaScriptObjectReference __sytaZaReference;

        /// <summary>
        /// Internal, so outside the assembly instances come from FromReference, which forwards both
        /// values unchanged. Neither argument is checked for null here; a null invoker would only
        /// fail at the first call or at dispose.
        /// </summary>
        internal TradingViewHost(IJavaScriptInvoker invoker, JavaScriptObjectReference reference) {
            __sytaZaInvoker = invoker;
            __sytaZaReference = reference;
        }

        /// <summary>
        /// Public view of the held reference, needed by the IJavaScriptObjectReferenceProvider
        /// interface. It returns the same value as the internal property below.
        /// </summary>
        public JavaScriptObjectReference JavaScriptReference => __sytaZaReference;
        internal JavaScriptObjectReference __SytaZaReference => __sytaZaReference;

        /// <summary>
        /// Releases the held reference through the invoker and returns that ValueTask directly. The
        /// field is not cleared, so the instance still passes the same reference if methods are
        /// called after disposal.
        /// </summary>
        public ValueTask DisposeAsync() => __sytaZaInvoker.ReleaseAsync(__sytaZaReference);

        /// <summary>
        /// Public factory that only calls the internal constructor. It does no validation and no
        /// JavaScript call, so creating a host is free and any problem with the reference shows up
        /// at the first invoke.
        /// </summary>
        public static TradingViewHost FromReference(IJavaScriptInvoker invoker, JavaScriptObjectReference reference)
            => new(invoker, reference);

        /// <summary>
        /// The guard pattern repeats in every member method. Because these methods are not async,
        /// the NotSupportedException is thrown at the call itself rather than stored in the
        /// returned ValueTask. It fires when the invoker lacks the binary interface or reports
        /// IsBinaryInteropAvailable as false.
        /// </summary>
        public ValueTask OnBackendSubscriptionsInvalidatedAsync(CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // JavaScriptBinaryVoid stands for "no arguments" here. The codec writes an empty array
            // for it, so the JavaScript method is invoked with zero parameters.
            return __sytaZaBinary.InvokeBinaryVoidAsync<JavaScriptBinaryVoid, __SytaZaBinaryOnBackendSubscriptionsInvalidated0Codec>(__SytaZaBinaryOnBackendSubscriptionsInvalidated0CallSite, __sytaZaReference, new JavaScriptBinaryVoid(), cancellationToken);
        }

        public ValueTask OnHistoryErrorAsync(string requestId, string message, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // Both strings go into a two-slot array, requestId at index 0 and message at index 1,
            // matching the JavaScript parameter order.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnHistoryError0Arguments, __SytaZaBinaryOnHistoryError0Codec>(__SytaZaBinaryOnHistoryError0CallSite, __sytaZaReference, new __SytaZaBinaryOnHistoryError0Arguments(requestId, message), cancellationToken);
        }

        /// <summary>
        /// Bars must not be null, since the codec reads its Count before writing. An empty list is
        /// valid and produces an empty inner array.
        /// </summary>
        public ValueTask OnHistoryResponseAsync(string requestId, IReadOnlyList<TradingViewBar> bars, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // The list is copied into the arguments record by reference, not cloned. Changing the
            // list before the invoker encodes it could change what is sent.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnHistoryResponse0Arguments, __SytaZaBinaryOnHistoryResponse0Codec>(__SytaZaBinaryOnHistoryResponse0CallSite, __sytaZaReference, new __SytaZaBinaryOnHistoryResponse0Arguments(requestId, bars), cancellationToken);
        }

        /// <summary>
        /// The two JavaScriptOptional parameters default to "no value", which the codec writes as
        /// undefined. An optional that holds null is written as null instead, so JavaScript can
        /// tell "omitted" from "explicitly cleared".
        /// </summary>
        public ValueTask OnInstrumentChangedAsync(string symbol, string displayName, string exchange, double priceStepSize, IReadOnlyList<string> supportedResolutions, JavaScriptOptional<string> accountId = default, JavaScriptOptional<TradingViewInstrumentInfo> instrumentInfo = default, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // Seven values are forwarded in declaration order. The codec writes them into array
            // slots 0 to 6 in the same order, so reordering parameters here or in the record
            // changes what each JavaScript parameter receives.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnInstrumentChanged0Arguments, __SytaZaBinaryOnInstrumentChanged0Codec>(__SytaZaBinaryOnInstrumentChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnInstrumentChanged0Arguments(symbol, displayName, exchange, priceStepSize, supportedResolutions, accountId, instrumentInfo), cancellationToken);
        }

        public ValueTask OnInstrumentSelectionClearedAsync(CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // Like the backend-invalidated call, this sends an empty argument array and ignores
            // the reply.
            return __sytaZaBinary.InvokeBinaryVoidAsync<JavaScriptBinaryVoid, __SytaZaBinaryOnInstrumentSelectionCleared0Codec>(__SytaZaBinaryOnInstrumentSelectionCleared0CallSite, __sytaZaReference, new JavaScriptBinaryVoid(), cancellationToken);
        }

        public ValueTask OnRealtimeUpdateAsync(string subscriberUid, TradingViewBar bar, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // The bar is encoded by the same external writer used for each element of a history
            // response. Realtime and history bars therefore reach JavaScript in the same shape.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnRealtimeUpdate0Arguments, __SytaZaBinaryOnRealtimeUpdate0Codec>(__SytaZaBinaryOnRealtimeUpdate0CallSite, __sytaZaReference, new __SytaZaBinaryOnRealtimeUpdate0Arguments(subscriberUid, bar), cancellationToken);
        }

        /// <summary>
        /// subscriberUid defaults to "no value", which is sent as undefined in the single argument
        /// slot.
        /// </summary>
        public ValueTask OnSubscriptionsResetNeededAsync(JavaScriptOptional<string> subscriberUid = default, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnSubscriptionsResetNeeded0Arguments, __SytaZaBinaryOnSubscriptionsResetNeeded0Codec>(__SytaZaBinaryOnSubscriptionsResetNeeded0CallSite, __sytaZaReference, new __SytaZaBinaryOnSubscriptionsResetNeeded0Arguments(subscriberUid), cancellationToken);
        }

        public ValueTask OnThemeChangedAsync(string theme, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // A single-string call: the theme string is the only array element.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnThemeChanged0Arguments, __SytaZaBinaryOnThemeChanged0Codec>(__SytaZaBinaryOnThemeChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnThemeChanged0Arguments(theme), cancellationToken);
        }

        /// <summary>
        /// The preview defaults to "no value", which is sent as undefined. A present preview that
        /// is null is sent as null; otherwise the external preview writer produces the element.
        /// </summary>
        public ValueTask OnTicketPreviewChangedAsync(JavaScriptOptional<TradingViewTicketPreview> preview = default, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnTicketPreviewChanged0Arguments, __SytaZaBinaryOnTicketPreviewChanged0Codec>(__SytaZaBinaryOnTicketPreviewChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnTicketPreviewChanged0Arguments(preview), cancellationToken);
        }

        public ValueTask OnTradingCommandProgressAsync(string requestId, string stage, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // Sends requestId and stage as two strings, in that order.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnTradingCommandProgress0Arguments, __SytaZaBinaryOnTradingCommandProgress0Codec>(__SytaZaBinaryOnTradingCommandProgress0CallSite, __sytaZaReference, new __SytaZaBinaryOnTradingCommandProgress0Arguments(requestId, stage), cancellationToken);
        }

        public ValueTask OnTradingCommandResultAsync(string requestId, TradingViewBrokerCommandResult result, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // requestId goes to slot 0 and the result object, written by its external codec, to
            // slot 1.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnTradingCommandResult0Arguments, __SytaZaBinaryOnTradingCommandResult0Codec>(__SytaZaBinaryOnTradingCommandResult0CallSite, __sytaZaReference, new __SytaZaBinaryOnTradingCommandResult0Arguments(requestId, result), cancellationToken);
        }

        public ValueTask OnTradingExecutionsDeltaAsync(TradingViewBrokerExecutionDelta delta, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // The delta object is the only argument and is written whole by its external codec.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnTradingExecutionsDelta0Arguments, __SytaZaBinaryOnTradingExecutionsDelta0Codec>(__SytaZaBinaryOnTradingExecutionsDelta0CallSite, __sytaZaReference, new __SytaZaBinaryOnTradingExecutionsDelta0Arguments(delta), cancellationToken);
        }

        /// <summary>
        /// executions must not be null, because the codec reads Count. Each element is written in
        /// list order into an inner array that becomes the only argument.
        /// </summary>
        public ValueTask OnTradingExecutionsSnapshotAsync(IReadOnlyList<TradingViewBrokerExecution> executions, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnTradingExecutionsSnapshot0Arguments, __SytaZaBinaryOnTradingExecutionsSnapshot0Codec>(__SytaZaBinaryOnTradingExecutionsSnapshot0CallSite, __sytaZaReference, new __SytaZaBinaryOnTradingExecutionsSnapshot0Arguments(executions), cancellationToken);
        }

        public ValueTask OnTradingStateChangedAsync(TradingViewBrokerState state, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // The state object is the single argument, encoded by its external codec.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnTradingStateChanged0Arguments, __SytaZaBinaryOnTradingStateChanged0Codec>(__SytaZaBinaryOnTradingStateChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnTradingStateChanged0Arguments(state), cancellationToken);
        }

        /// <summary>
        /// The JsonElement result is always sent, even when succeeded is false. The message
        /// optional defaults to "no value", so it arrives as undefined unless given.
        /// </summary>
        public ValueTask OnTradingViewPersistenceResultAsync(string requestId, bool succeeded, JsonElement result, JavaScriptOptional<string> message = default, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // Four slots are written in this order: requestId, succeeded, result, message.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinaryOnTradingViewPersistenceResult0Arguments, __SytaZaBinaryOnTradingViewPersistenceResult0Codec>(__SytaZaBinaryOnTradingViewPersistenceResult0CallSite, __sytaZaReference, new __SytaZaBinaryOnTradingViewPersistenceResult0Arguments(requestId, succeeded, result, message), cancellationToken);
        }

        /// <summary>
        /// This is the only member that returns a value. Its call site asks for a Value result, and
        /// its codec turns the reply into a JavaScriptObjectReference.
        /// </summary>
        public ValueTask<JavaScriptObjectReference> GetDotnetBridgeAsync(CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // The read takes no arguments, so JavaScriptBinaryVoid is passed and encoded as an
            // empty array.
            return __sytaZaBinary.InvokeBinaryAsync<JavaScriptBinaryVoid, JavaScriptObjectReference, __SytaZaBinaryGetDotnetBridgeAsyncPropertyCodec>(__SytaZaBinaryGetDotnetBridgeAsyncPropertyCallSite, __sytaZaReference, new JavaScriptBinaryVoid(), cancellationToken);
        }

        public ValueTask SetDotnetBridgeAsync(JavaScriptObjectReference value, CancellationToken cancellationToken = default) {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinary
                || !__sytaZaBinary.IsBinaryInteropAvailable)
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            // The new reference is wrapped in a one-field record and written as a handle.
            // JavaScript therefore receives the referenced object, not a copy of data.
            return __sytaZaBinary.InvokeBinaryVoidAsync<__SytaZaBinarySetDotnetBridgeAsyncPropertyArguments, __SytaZaBinarySetDotnetBridgeAsyncPropertyCodec>(__SytaZaBinarySetDotnetBridgeAsyncPropertyCallSite, __sytaZaReference, new __SytaZaBinarySetDotnetBridgeAsyncPropertyArguments(value), cancellationToken);
        }

        /// <summary>
        /// Call sites are static and readonly, built once per type and shared by every instance.
        /// The target argument is null in all of them, and each names the JavaScript member by its
        /// exact string. Renaming a JavaScript member requires changing only this string.
        /// </summary>
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnBackendSubscriptionsInvalidated0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onBackendSubscriptionsInvalidated", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnHistoryError0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onHistoryError", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnHistoryResponse0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onHistoryResponse", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnInstrumentChanged0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onInstrumentChanged", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnInstrumentSelectionCleared0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onInstrumentSelectionCleared", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnRealtimeUpdate0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onRealtimeUpdate", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnSubscriptionsResetNeeded0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onSubscriptionsResetNeeded", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnThemeChanged0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onThemeChanged", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnTicketPreviewChanged0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onTicketPreviewChanged", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnTradingCommandProgress0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onTradingCommandProgress", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnTradingCommandResult0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onTradingCommandResult", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnTradingExecutionsDelta0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onTradingExecutionsDelta", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnTradingExecutionsSnapshot0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onTradingExecutionsSnapshot", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnTradingStateChanged0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onTradingStateChanged", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnTradingViewPersistenceResult0CallSite = new(JavaScriptBinaryOperation.InvokeMethod, null, "onTradingViewPersistenceResult", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);
        /// <summary>
        /// The getter call site uses GetProperty with a Value result mode, unlike the method call
        /// sites, which all use InvokeMethod and Void.
        /// </summary>
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryGetDotnetBridgeAsyncPropertyCallSite = new(JavaScriptBinaryOperation.GetProperty, null, "dotnetBridge", JavaScriptBinaryResultMode.Value, JavaScriptBinaryCallFlags.None);
        /// <summary>
        /// The setter targets the same property name as the getter but uses the SetProperty
        /// operation and a Void result.
        /// </summary>
        private static readonly JavaScriptBinaryCallSite __SytaZaBinarySetDotnetBridgeAsyncPropertyCallSite = new(JavaScriptBinaryOperation.SetProperty, null, "dotnetBridge", JavaScriptBinaryResultMode.Void, JavaScriptBinaryCallFlags.None);

        /// <summary>
        /// Codec for a call with no arguments. It satisfies the codec interface with
        /// JavaScriptBinaryVoid as both the input and the output.
        /// </summary>
        private readonly struct __SytaZaBinaryOnBackendSubscriptionsInvalidated0Codec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, JavaScriptBinaryVoid> {
            /// <summary>
            /// BeginArray(0) produces the empty argument list, and its returned uint is handed back
            /// as the encoded arguments.
            /// </summary>
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in JavaScriptBinaryVoid arguments)
                => writer.BeginArray(0);

            /// <summary>
            /// Any reply value is ignored. The default JavaScriptBinaryVoid is returned without
            /// inspecting value or using invoker.
            /// </summary>
            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Carries the two string parameters from OnHistoryErrorAsync to the codec without boxing,
        /// since it is a readonly record struct passed by in.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnHistoryError0Arguments(string RequestId, string Message);

        private readonly struct __SytaZaBinaryOnHistoryError0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnHistoryError0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnHistoryError0Arguments arguments) {
                // The outer array is opened with its final length of 2 before any element is
                // written. Each element is then written separately and placed by index.
                var __sytaZaBuilder = writer.BeginArray(2);
                // Writing a value and placing it are separate steps: WriteString returns a uint
                // for the written value, and SetArrayItem stores that uint at slot 0 of the
                // builder.
                var __sytaZaValue0 = writer.WriteString(arguments.RequestId);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                var __sytaZaValue1 = writer.WriteString(arguments.Message);
                writer.SetArrayItem(__sytaZaBuilder, 1, __sytaZaValue1);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Holds the request id and the bar list; the list is referenced, not copied.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnHistoryResponse0Arguments(string RequestId, IReadOnlyList<TradingViewBar> Bars);

        private readonly struct __SytaZaBinaryOnHistoryResponse0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnHistoryResponse0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnHistoryResponse0Arguments arguments) {
                // Outer array of length 2: the request id at 0 and a nested array of bars at 1.
                var __sytaZaBuilder = writer.BeginArray(2);
                var __sytaZaValue0 = writer.WriteString(arguments.RequestId);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                // The nested array is sized from Bars.Count. For example, 3 bars open an inner
                // array of 3 and the loop fills indexes 0, 1 and 2.
                var __sytaZaSequence1 = writer.BeginArray(arguments.Bars.Count);
                for (var __sytaZaIndex2 = 0; __sytaZaIndex2 < arguments.Bars.Count; ++__sytaZaIndex2) {
                    // Each bar is written by __SytaZaExternalCodec2.__SytaZaWriteBinary, and the
                    // returned uint is stored at the same index in the inner array.
                    var __sytaZaValue1 = __SytaZaExternalCodec2.__SytaZaWriteBinary(ref writer, arguments.Bars[__sytaZaIndex2]);
                    writer.SetArrayItem(__sytaZaSequence1, __sytaZaIndex2, __sytaZaValue1);
                }
                // The inner array is attached to slot 1 only after all its items are set.
                writer.SetArrayItem(__sytaZaBuilder, 1, __sytaZaSequence1);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Mirrors the seven parameters of OnInstrumentChangedAsync, keeping the two
        /// JavaScriptOptional wrappers so the codec can tell absent from null.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnInstrumentChanged0Arguments(string Symbol, string DisplayName, string Exchange, double PriceStepSize, IReadOnlyList<string> SupportedResolutions, JavaScriptOptional<string> AccountId, JavaScriptOptional<TradingViewInstrumentInfo> InstrumentInfo);

        private readonly struct __SytaZaBinaryOnInstrumentChanged0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnInstrumentChanged0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnInstrumentChanged0Arguments arguments) {
                // Fixed length 7: symbol, display name, exchange, price step, resolutions, account
                // id, instrument info.
                var __sytaZaBuilder = writer.BeginArray(7);
                var __sytaZaValue0 = writer.WriteString(arguments.Symbol);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                var __sytaZaValue1 = writer.WriteString(arguments.DisplayName);
                writer.SetArrayItem(__sytaZaBuilder, 1, __sytaZaValue1);
                var __sytaZaValue2 = writer.WriteString(arguments.Exchange);
                writer.SetArrayItem(__sytaZaBuilder, 2, __sytaZaValue2);
                // The price step is written as a number; the double is passed through unchanged,
                // so a value such as 0.25 is sent as 0.25.
                var __sytaZaValue3 = writer.WriteNumber(arguments.PriceStepSize);
                writer.SetArrayItem(__sytaZaBuilder, 3, __sytaZaValue3);
                // The resolution list becomes a nested array of strings at slot 4. For example
                // ["1", "5", "D"] gives an inner array of length 3. SupportedResolutions must be
                // non-null because Count is read.
                var __sytaZaSequence5 = writer.BeginArray(arguments.SupportedResolutions.Count);
                for (var __sytaZaIndex6 = 0; __sytaZaIndex6 < arguments.SupportedResolutions.Count; ++__sytaZaIndex6) {
                    var __sytaZaValue5 = writer.WriteString(arguments.SupportedResolutions[__sytaZaIndex6]);
                    writer.SetArrayItem(__sytaZaSequence5, __sytaZaIndex6, __sytaZaValue5);
                }
                writer.SetArrayItem(__sytaZaBuilder, 4, __sytaZaSequence5);
                uint __sytaZaValue6;
                // Three cases for the account id: no value gives undefined, a value of null gives
                // null, and any other string is written as a string. The chosen uint goes into
                // slot 5.
                if (arguments.AccountId.HasValue) {
                    var __sytaZaOptional0 = arguments.AccountId.Value;
                    uint __sytaZaValue7;
                    if (__sytaZaOptional0 is null) {
                        __sytaZaValue7 = writer.WriteNull();
                    } else {
                        __sytaZaValue7 = writer.WriteString(__sytaZaOptional0);
                    }
                    __sytaZaValue6 = __sytaZaValue7;
                } else {
                    // Taken when the optional was left at its default, as when the caller omits
                    // accountId.
                    __sytaZaValue6 = writer.WriteUndefined();
                }
                writer.SetArrayItem(__sytaZaBuilder, 5, __sytaZaValue6);
                uint __sytaZaValue8;
                // Same three-way choice for the instrument info, with the non-null case written by
                // its external codec instead of as a string.
                if (arguments.InstrumentInfo.HasValue) {
                    var __sytaZaOptional2 = arguments.InstrumentInfo.Value;
                    uint __sytaZaValue9;
                    if (__sytaZaOptional2 is null) {
                        __sytaZaValue9 = writer.WriteNull();
                    } else {
                        // Only a present, non-null info object reaches the external writer, so
                        // that writer never receives null from here.
                        __sytaZaValue9 = __SytaZaExternalCodec3.__SytaZaWriteBinary(ref writer, __sytaZaOptional2);
                    }
                    __sytaZaValue8 = __sytaZaValue9;
                } else {
                    // An omitted instrumentInfo is sent as undefined in slot 6.
                    __sytaZaValue8 = writer.WriteUndefined();
                }
                writer.SetArrayItem(__sytaZaBuilder, 6, __sytaZaValue8);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Another empty-argument codec, identical in behaviour to the backend-invalidated one.
        /// </summary>
        private readonly struct __SytaZaBinaryOnInstrumentSelectionCleared0Codec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in JavaScriptBinaryVoid arguments)
                => writer.BeginArray(0);

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Holds the subscriber id and a single bar.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnRealtimeUpdate0Arguments(string SubscriberUid, TradingViewBar Bar);

        private readonly struct __SytaZaBinaryOnRealtimeUpdate0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnRealtimeUpdate0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnRealtimeUpdate0Arguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(2);
                var __sytaZaValue0 = writer.WriteString(arguments.SubscriberUid);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                // Uses the same bar writer as the history response loop, so a bar is encoded
                // identically in both calls.
                var __sytaZaValue1 = __SytaZaExternalCodec2.__SytaZaWriteBinary(ref writer, arguments.Bar);
                writer.SetArrayItem(__sytaZaBuilder, 1, __sytaZaValue1);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Keeps the optional wrapper so that "no subscriber id" can be sent as undefined.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnSubscriptionsResetNeeded0Arguments(JavaScriptOptional<string> SubscriberUid);

        private readonly struct __SytaZaBinaryOnSubscriptionsResetNeeded0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnSubscriptionsResetNeeded0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSubscriptionsResetNeeded0Arguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(1);
                uint __sytaZaValue0;
                // When the optional holds a value it is written directly as a string. When it
                // holds no value, the else branch writes undefined in the single slot.
                if (arguments.SubscriberUid.HasValue) {
                    __sytaZaValue0 = writer.WriteString(arguments.SubscriberUid.Value);
                } else {
                    __sytaZaValue0 = writer.WriteUndefined();
                }
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Single-string argument record for the theme call.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnThemeChanged0Arguments(string Theme);

        private readonly struct __SytaZaBinaryOnThemeChanged0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnThemeChanged0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnThemeChanged0Arguments arguments) {
                // One-element array holding the theme string.
                var __sytaZaBuilder = writer.BeginArray(1);
                var __sytaZaValue0 = writer.WriteString(arguments.Theme);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// The preview stays wrapped so that omitted and null can be sent differently.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnTicketPreviewChanged0Arguments(JavaScriptOptional<TradingViewTicketPreview> Preview);

        private readonly struct __SytaZaBinaryOnTicketPreviewChanged0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnTicketPreviewChanged0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnTicketPreviewChanged0Arguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(1);
                uint __sytaZaValue0;
                // No value gives undefined, a null preview gives null, and otherwise the external
                // preview codec writes it. The result fills the only slot.
                if (arguments.Preview.HasValue) {
                    var __sytaZaOptional0 = arguments.Preview.Value;
                    uint __sytaZaValue1;
                    if (__sytaZaOptional0 is null) {
                        __sytaZaValue1 = writer.WriteNull();
                    } else {
                        // Reached only for a present, non-null preview.
                        __sytaZaValue1 = __SytaZaExternalCodec5.__SytaZaWriteBinary(ref writer, __sytaZaOptional0);
                    }
                    __sytaZaValue0 = __sytaZaValue1;
                } else {
                    __sytaZaValue0 = writer.WriteUndefined();
                }
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Holds the request id and stage strings for the progress call.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnTradingCommandProgress0Arguments(string RequestId, string Stage);

        private readonly struct __SytaZaBinaryOnTradingCommandProgress0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnTradingCommandProgress0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnTradingCommandProgress0Arguments arguments) {
                // Two-slot array: request id first, stage second.
                var __sytaZaBuilder = writer.BeginArray(2);
                var __sytaZaValue0 = writer.WriteString(arguments.RequestId);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                var __sytaZaValue1 = writer.WriteString(arguments.Stage);
                writer.SetArrayItem(__sytaZaBuilder, 1, __sytaZaValue1);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Holds the request id and the command result object.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnTradingCommandResult0Arguments(string RequestId, TradingViewBrokerCommandResult Result);

        private readonly struct __SytaZaBinaryOnTradingCommandResult0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnTradingCommandResult0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnTradingCommandResult0Arguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(2);
                var __sytaZaValue0 = writer.WriteString(arguments.RequestId);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                // The command result is written by its external codec; the request id was already
                // placed at slot 0.
                var __sytaZaValue1 = __SytaZaExternalCodec6.__SytaZaWriteBinary(ref writer, arguments.Result);
                writer.SetArrayItem(__sytaZaBuilder, 1, __sytaZaValue1);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Single-field record for the executions delta.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnTradingExecutionsDelta0Arguments(TradingViewBrokerExecutionDelta Delta);

        private readonly struct __SytaZaBinaryOnTradingExecutionsDelta0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnTradingExecutionsDelta0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnTradingExecutionsDelta0Arguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(1);
                // The whole delta is one element, written by its external codec into slot 0.
                var __sytaZaValue0 = __SytaZaExternalCodec8.__SytaZaWriteBinary(ref writer, arguments.Delta);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Holds the full execution list for a snapshot.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnTradingExecutionsSnapshot0Arguments(IReadOnlyList<TradingViewBrokerExecution> Executions);

        private readonly struct __SytaZaBinaryOnTradingExecutionsSnapshot0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnTradingExecutionsSnapshot0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnTradingExecutionsSnapshot0Arguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(1);
                // The snapshot is a nested array inside a one-slot outer array, so JavaScript
                // receives one array parameter rather than one parameter per execution. An empty
                // list sends an empty inner array.
                var __sytaZaSequence1 = writer.BeginArray(arguments.Executions.Count);
                for (var __sytaZaIndex2 = 0; __sytaZaIndex2 < arguments.Executions.Count; ++__sytaZaIndex2) {
                    // Each execution is written in list order, and its uint is stored at the
                    // matching index.
                    var __sytaZaValue1 = __SytaZaExternalCodec7.__SytaZaWriteBinary(ref writer, arguments.Executions[__sytaZaIndex2]);
                    writer.SetArrayItem(__sytaZaSequence1, __sytaZaIndex2, __sytaZaValue1);
                }
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaSequence1);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Single-field record for the broker state.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnTradingStateChanged0Arguments(TradingViewBrokerState State);

        private readonly struct __SytaZaBinaryOnTradingStateChanged0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnTradingStateChanged0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnTradingStateChanged0Arguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(1);
                // The state is written by its external codec and becomes the only argument.
                var __sytaZaValue0 = __SytaZaExternalCodec12.__SytaZaWriteBinary(ref writer, arguments.State);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }

        /// <summary>
        /// Carries four values; Message keeps its optional wrapper while Result is a plain
        /// JsonElement.
        /// </summary>
        private readonly record struct __SytaZaBinaryOnTradingViewPersistenceResult0Arguments(string RequestId, bool Succeeded, JsonElement Result, JavaScriptOptional<string> Message);

        private readonly struct __SytaZaBinaryOnTradingViewPersistenceResult0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnTradingViewPersistenceResult0Arguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinaryOnTradingViewPersistenceResult0Arguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(4);
                var __sytaZaValue0 = writer.WriteString(arguments.RequestId);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                // The success flag is written as a boolean at slot 1.
                var __sytaZaValue1 = writer.WriteBoolean(arguments.Succeeded);
                writer.SetArrayItem(__sytaZaBuilder, 1, __sytaZaValue1);
                // The JsonElement is handed to WriteJsonElement as is and placed at slot 2.
                var __sytaZaValue2 = writer.WriteJsonElement(arguments.Result);
                writer.SetArrayItem(__sytaZaBuilder, 2, __sytaZaValue2);
                uint __sytaZaValue3;
                // Message follows the three-way rule: absent gives undefined, null gives null,
                // otherwise a string. The choice lands in slot 3.
                if (arguments.Message.HasValue) {
                    var __sytaZaOptional0 = arguments.Message.Value;
                    uint __sytaZaValue4;
                    if (__sytaZaOptional0 is null) {
                        __sytaZaValue4 = writer.WriteNull();
                    } else {
                        __sytaZaValue4 = writer.WriteString(__sytaZaOptional0);
                    }
                    __sytaZaValue3 = __sytaZaValue4;
                } else {
                    __sytaZaValue3 = writer.WriteUndefined();
                }
                writer.SetArrayItem(__sytaZaBuilder, 3, __sytaZaValue3);
                return __sytaZaBuilder;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }
        /// <summary>
        /// The only codec with a non-void result type. It sends no arguments and converts the reply
        /// to an object reference.
        /// </summary>
        private readonly struct __SytaZaBinaryGetDotnetBridgeAsyncPropertyCodec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, JavaScriptObjectReference> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in JavaScriptBinaryVoid arguments)
                => writer.BeginArray(0);

            /// <summary>
            /// The reply value's handle is returned as the reference; invoker is not used. This is
            /// the value GetDotnetBridgeAsync completes with.
            /// </summary>
            public static JavaScriptObjectReference DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => value.GetHandle();
        }


        /// <summary>
        /// Wraps the reference to assign to the property.
        /// </summary>
        private readonly record struct __SytaZaBinarySetDotnetBridgeAsyncPropertyArguments(JavaScriptObjectReference Value);

        private readonly struct __SytaZaBinarySetDotnetBridgeAsyncPropertyCodec : IJavaScriptBinaryCodec<__SytaZaBinarySetDotnetBridgeAsyncPropertyArguments, JavaScriptBinaryVoid> {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, in __SytaZaBinarySetDotnetBridgeAsyncPropertyArguments arguments) {
                var __sytaZaBuilder = writer.BeginArray(1);
                // The reference is written as a handle and is the only argument of the SetProperty
                // call.
                var __sytaZaValue0 = writer.WriteHandle(arguments.Value);
                writer.SetArrayItem(__sytaZaBuilder, 0, __sytaZaValue0);
                return __sytaZaBuilder;
            }

            /// <summary>
            /// A property assignment returns nothing to read, so the reply is discarded like the
            /// method calls' replies.
            /// </summary>
            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
                => default;
        }
    }
}
