/*
 * Wraps one JavaScript object reference so .NET code can call six void members on it and read or
 * write its dotnetSpreadBridge property over a binary interop transport. Every public call takes
 * the same path: check that the stored invoker supports binary interop, bundle the parameters into
 * a nested argument record, then pass that record, a static call site and the reference to the
 * invoker. The invoker is also given a codec type that writes the record as a positional array and
 * decodes any result. The only instance state is the invoker and the reference, both fixed at
 * construction and shared by all calls, while call sites and codecs hold no state. No call order
 * is enforced, and DisposeAsync hands the reference back to the invoker for release.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Interop
{
    /// <summary>Typed host for JavaScript object <c>ixnorenSpreadCandleChart</c>.</summary>
    public sealed class IxnorenSpreadCandleChartHost : IJavaScriptObjectReferenceProvider, IAsyncDisposable
    {
        /// <summary>
        /// Call sites are static and built once per type, so every host instance shares them. Each
        /// one pairs an operation kind with the JavaScript member name and a result mode. The six
        /// invocation sites all use InvokeVoid with result mode None.
        /// </summary>
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnSpreadBackendSubscriptionsInvalidated0CallSite = new JavaScriptBinaryCallSite(JavaScriptBinaryOperation.InvokeVoid, null, "onSpreadBackendSubscriptionsInvalidated", JavaScriptBinaryResultMode.None, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnSpreadBotChanged0CallSite = new JavaScriptBinaryCallSite(JavaScriptBinaryOperation.InvokeVoid, null, "onSpreadBotChanged", JavaScriptBinaryResultMode.None, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnSpreadHistoryError0CallSite = new JavaScriptBinaryCallSite(JavaScriptBinaryOperation.InvokeVoid, null, "onSpreadHistoryError", JavaScriptBinaryResultMode.None, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnSpreadHistoryResponse0CallSite = new JavaScriptBinaryCallSite(JavaScriptBinaryOperation.InvokeVoid, null, "onSpreadHistoryResponse", JavaScriptBinaryResultMode.None, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnSpreadRealtimeUpdate0CallSite = new JavaScriptBinaryCallSite(JavaScriptBinaryOperation.InvokeVoid, null, "onSpreadRealtimeUpdate", JavaScriptBinaryResultMode.None, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryOnSpreadThemeChanged0CallSite = new JavaScriptBinaryCallSite(JavaScriptBinaryOperation.InvokeVoid, null, "onSpreadThemeChanged", JavaScriptBinaryResultMode.None, JavaScriptBinaryCallFlags.None);
        /// <summary>
        /// Getter and setter name the same property. The getter asks for a Normal result because it
        /// must return a handle, while the setter asks for None like the invocations.
        /// </summary>
        private static readonly JavaScriptBinaryCallSite __SytaZaBinaryGetDotnetSpreadBridgeAsyncPropertyCallSite = new JavaScriptBinaryCallSite(JavaScriptBinaryOperation.GetProperty, null, "dotnetSpreadBridge", JavaScriptBinaryResultMode.Normal, JavaScriptBinaryCallFlags.None);
        private static readonly JavaScriptBinaryCallSite __SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyCallSite = new JavaScriptBinaryCallSite(JavaScriptBinaryOperation.SetProperty, null, "dotnetSpreadBridge", JavaScriptBinaryResultMode.None, JavaScriptBinaryCallFlags.None);
        /// <summary>
        /// Used for every call and for release. Binary support is checked on each call, not when
        /// the host is built.
        /// </summary>
        private readonly IJavaScriptInvoker __sytaZaInvoker;
        /// <summary>
        /// Target object on the JavaScript side: every call site is applied to this reference, and
        /// DisposeAsync releases it.
        /// </summary>
        private readonly JavaScriptObjectReference __sytaZaReference;

        /// <summary>
        /// Stores both values as given, with no validation. Code outside the assembly reaches it
        /// through FromReference.
        /// </summary>
        internal IxnorenSpreadCandleChartHost(IJavaScriptInvoker invoker, JavaScriptObjectReference reference)
        {
            __sytaZaInvoker = invoker;
            __sytaZaReference = reference;
        }

        /// <summary>Gets the retained JavaScript object reference.</summary>
        public JavaScriptObjectReference JavaScriptReference => __sytaZaReference;

        /// <summary>
        /// Same reference as JavaScriptReference, with internal visibility for code in this
        /// assembly.
        /// </summary>
        internal JavaScriptObjectReference __SytaZaReference => __sytaZaReference;

        /// <summary>Releases the retained JavaScript object reference.</summary>
        /// <returns>A task that completes after release.</returns>
        public ValueTask DisposeAsync()
        {
            // Release goes through the same invoker that owns the reference. The field is not
            // cleared, so the host still holds the released reference after this completes.
            return __sytaZaInvoker.ReleaseAsync(__sytaZaReference);
        }

        /// <summary>Creates a typed host from an existing JavaScript object reference.</summary>
        /// <param name="invoker">The invoker that owns the JavaScript bridge.</param>
        /// <param name="reference">The existing JavaScript object reference.</param>
        /// <returns>A typed host.</returns>
        public static IxnorenSpreadCandleChartHost FromReference(IJavaScriptInvoker invoker, JavaScriptObjectReference reference)
        {
            // Builds a new host around the given pair on each call. Two hosts made from one
            // reference both pass that same reference to ReleaseAsync when disposed.
            return new IxnorenSpreadCandleChartHost(invoker, reference);
        }

        /// <summary>
        /// Codec for a call with no arguments and no result: encoding emits an empty positional
        /// array and decoding ignores the value.
        /// </summary>
        readonly struct __SytaZaBinaryOnSpreadBackendSubscriptionsInvalidated0Codec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, JavaScriptBinaryVoid>
        {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in JavaScriptBinaryVoid arguments)
            {
                return writer.BeginArray(0);
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
            {
                // Void result, so whatever the JavaScript member returns is dropped and never
                // reaches the caller.
                return default;
            }

            /// <summary>
            /// Explicit interface member that forwards to the public static method, so the
            /// interface path and direct callers both run the one encoder.
            /// </summary>
            static uint IJavaScriptBinaryArgumentsCodec<JavaScriptBinaryVoid>.EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in JavaScriptBinaryVoid arguments)
            {
                return EncodeArguments(ref writer, arguments);
            }
        }

        /// <summary>Invokes JavaScript member <c>onSpreadBackendSubscriptionsInvalidated</c>.</summary>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task that completes when the JavaScript member finishes execution.</returns>
        public ValueTask OnSpreadBackendSubscriptionsInvalidatedAsync(CancellationToken cancellationToken = default)
        {
            // The method is not async, so this check runs when the method is called. A missing or
            // unavailable binary transport throws NotSupportedException straight away instead of
            // faulting the returned ValueTask. A null invoker also fails the pattern and throws
            // here.
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable)
            {
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            }

            // The empty JavaScriptBinaryVoid value matches the codec's argument type. The
            // invoker's ValueTask is returned unchanged, so this method adds no awaiting or error
            // handling of its own.
            return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<JavaScriptBinaryVoid, __SytaZaBinaryOnSpreadBackendSubscriptionsInvalidated0Codec>(__SytaZaBinaryOnSpreadBackendSubscriptionsInvalidated0CallSite, __sytaZaReference, new JavaScriptBinaryVoid(), cancellationToken);
        }


        /// <summary>
        /// Bundles the five parameters into one value so the invoker can hand them to the codec by
        /// scoped in reference. Field order matches both the method parameters and the array slots
        /// written below.
        /// </summary>
        readonly record struct __SytaZaBinaryOnSpreadBotChanged0Arguments(string BotGuid, string DisplayName, double PriceScale, IReadOnlyList<string> SupportedResolutions, string Theme);

        readonly struct __SytaZaBinaryOnSpreadBotChanged0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreadBotChanged0Arguments, JavaScriptBinaryVoid>
        {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadBotChanged0Arguments arguments)
            {
                // Slots are fixed: 0 botGuid, 1 displayName, 2 priceScale written as a number, 3
                // the resolutions array, 4 theme. BeginArray returns the index that SetArrayItem
                // later uses to address this array, and each Write call returns the index of the
                // value it wrote.
                uint argumentsIndex = writer.BeginArray(5);
                uint __sytaZaArgument0 = writer.WriteString(arguments.BotGuid);
                writer.SetArrayItem(argumentsIndex, 0, __sytaZaArgument0);
                uint __sytaZaArgument1 = writer.WriteString(arguments.DisplayName);
                writer.SetArrayItem(argumentsIndex, 1, __sytaZaArgument1);
                uint __sytaZaArgument2 = writer.WriteNumber(arguments.PriceScale);
                writer.SetArrayItem(argumentsIndex, 2, __sytaZaArgument2);
                // The inner array is sized from Count before it is filled. A null list therefore
                // throws NullReferenceException here, and an empty list writes a zero-length
                // array. For example, ["1", "5", "15"] gives a three-slot inner array holding
                // those strings at 0, 1 and 2, which is then stored in outer slot 3.
                uint __sytaZaArgument3 = writer.BeginArray(arguments.SupportedResolutions.Count);
                for (int __sytaZaIndex = 0; __sytaZaIndex < arguments.SupportedResolutions.Count; __sytaZaIndex++)
                {
                    uint __sytaZaElement = writer.WriteString(arguments.SupportedResolutions[__sytaZaIndex]);
                    writer.SetArrayItem(__sytaZaArgument3, __sytaZaIndex, __sytaZaElement);
                }
                writer.SetArrayItem(argumentsIndex, 3, __sytaZaArgument3);
                uint __sytaZaArgument4 = writer.WriteString(arguments.Theme);
                writer.SetArrayItem(argumentsIndex, 4, __sytaZaArgument4);
                // The encoder's result is the outer array's index, not the index of the last value
                // written.
                return argumentsIndex;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
            {
                return default;
            }

            static uint IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreadBotChanged0Arguments>.EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadBotChanged0Arguments arguments)
            {
                return EncodeArguments(ref writer, arguments);
            }
        }

        /// <summary>Invokes JavaScript member <c>onSpreadBotChanged</c>.</summary>
        /// <param name="botGuid">The <c>botGuid</c> argument.</param>
        /// <param name="displayName">The <c>displayName</c> argument.</param>
        /// <param name="priceScale">The <c>priceScale</c> argument.</param>
        /// <param name="supportedResolutions">The <c>supportedResolutions</c> argument.</param>
        /// <param name="theme">The <c>theme</c> argument.</param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task that completes when the JavaScript member finishes execution.</returns>
        public ValueTask OnSpreadBotChangedAsync(string botGuid, string displayName, double priceScale, IReadOnlyList<string> supportedResolutions, string theme, CancellationToken cancellationToken = default)
        {
            // Same guard as the other members. It looks only at the invoker, so argument problems
            // such as a null resolutions list cannot be reported by this check.
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable)
            {
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            }

            // Parameters go into the argument record by position. Four of them are strings, so
            // swapping two would still compile but silently move values into the wrong slots.
            return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreadBotChanged0Arguments, __SytaZaBinaryOnSpreadBotChanged0Codec>(__SytaZaBinaryOnSpreadBotChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreadBotChanged0Arguments(botGuid, displayName, priceScale, supportedResolutions, theme), cancellationToken);
        }


        /// <summary>
        /// RequestId fills slot 0 and Message slot 1, in the same order as the method parameters.
        /// </summary>
        readonly record struct __SytaZaBinaryOnSpreadHistoryError0Arguments(string RequestId, string Message);

        readonly struct __SytaZaBinaryOnSpreadHistoryError0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreadHistoryError0Arguments, JavaScriptBinaryVoid>
        {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadHistoryError0Arguments arguments)
            {
                uint argumentsIndex = writer.BeginArray(2);
                uint __sytaZaArgument0 = writer.WriteString(arguments.RequestId);
                writer.SetArrayItem(argumentsIndex, 0, __sytaZaArgument0);
                uint __sytaZaArgument1 = writer.WriteString(arguments.Message);
                writer.SetArrayItem(argumentsIndex, 1, __sytaZaArgument1);
                return argumentsIndex;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
            {
                return default;
            }

            static uint IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreadHistoryError0Arguments>.EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadHistoryError0Arguments arguments)
            {
                return EncodeArguments(ref writer, arguments);
            }
        }

        /// <summary>Invokes JavaScript member <c>onSpreadHistoryError</c>.</summary>
        /// <param name="requestId">The <c>requestId</c> argument.</param>
        /// <param name="message">The <c>message</c> argument.</param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task that completes when the JavaScript member finishes execution.</returns>
        public ValueTask OnSpreadHistoryErrorAsync(string requestId, string message, CancellationToken cancellationToken = default)
        {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable)
            {
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            }

            // requestId and message are both strings, so their order in this constructor call
            // alone decides which slot each one lands in.
            return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreadHistoryError0Arguments, __SytaZaBinaryOnSpreadHistoryError0Codec>(__SytaZaBinaryOnSpreadHistoryError0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreadHistoryError0Arguments(requestId, message), cancellationToken);
        }


        /// <summary>
        /// RequestId sits in slot 0, as it does in the error arguments, so both outcomes for a
        /// request lead with the same identifier. Bars fills slot 1.
        /// </summary>
        readonly record struct __SytaZaBinaryOnSpreadHistoryResponse0Arguments(string RequestId, IReadOnlyList<TradingViewSpreadCandleBar> Bars);

        readonly struct __SytaZaBinaryOnSpreadHistoryResponse0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreadHistoryResponse0Arguments, JavaScriptBinaryVoid>
        {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadHistoryResponse0Arguments arguments)
            {
                // Two slots: 0 the request id string, 1 an array of encoded bars. For three bars,
                // the outer array holds the id and a three-slot array in which each item is one
                // encoded bar.
                uint argumentsIndex = writer.BeginArray(2);
                uint __sytaZaArgument0 = writer.WriteString(arguments.RequestId);
                writer.SetArrayItem(argumentsIndex, 0, __sytaZaArgument0);
                // Bars follow the same rules: null fails on Count, and an empty list sends an
                // empty array. Each element goes through the same __SytaZaExternalCodec0 writer
                // used for a live bar, so history and realtime bars reach the page in one shape.
                uint __sytaZaArgument1 = writer.BeginArray(arguments.Bars.Count);
                for (int __sytaZaIndex = 0; __sytaZaIndex < arguments.Bars.Count; __sytaZaIndex++)
                {
                    uint __sytaZaElement = __SytaZaExternalCodec0.__SytaZaWriteBinary(ref writer, arguments.Bars[__sytaZaIndex]);
                    writer.SetArrayItem(__sytaZaArgument1, __sytaZaIndex, __sytaZaElement);
                }
                writer.SetArrayItem(argumentsIndex, 1, __sytaZaArgument1);
                return argumentsIndex;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
            {
                return default;
            }

            static uint IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreadHistoryResponse0Arguments>.EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadHistoryResponse0Arguments arguments)
            {
                return EncodeArguments(ref writer, arguments);
            }
        }

        /// <summary>Invokes JavaScript member <c>onSpreadHistoryResponse</c>.</summary>
        /// <param name="requestId">The <c>requestId</c> argument.</param>
        /// <param name="bars">The <c>bars</c> argument.</param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task that completes when the JavaScript member finishes execution.</returns>
        public ValueTask OnSpreadHistoryResponseAsync(string requestId, IReadOnlyList<TradingViewSpreadCandleBar> bars, CancellationToken cancellationToken = default)
        {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable)
            {
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            }

            return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreadHistoryResponse0Arguments, __SytaZaBinaryOnSpreadHistoryResponse0Codec>(__SytaZaBinaryOnSpreadHistoryResponse0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreadHistoryResponse0Arguments(requestId, bars), cancellationToken);
        }


        /// <summary>
        /// One bar per call, keyed by SubscriberUid in slot 0. Unlike the history response, the bar
        /// is not wrapped in an array.
        /// </summary>
        readonly record struct __SytaZaBinaryOnSpreadRealtimeUpdate0Arguments(string SubscriberUid, TradingViewSpreadCandleBar Bar);

        readonly struct __SytaZaBinaryOnSpreadRealtimeUpdate0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreadRealtimeUpdate0Arguments, JavaScriptBinaryVoid>
        {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadRealtimeUpdate0Arguments arguments)
            {
                uint argumentsIndex = writer.BeginArray(2);
                uint __sytaZaArgument0 = writer.WriteString(arguments.SubscriberUid);
                writer.SetArrayItem(argumentsIndex, 0, __sytaZaArgument0);
                // __SytaZaExternalCodec0 writes the bar directly, and the index it returns becomes
                // slot 1's value.
                uint __sytaZaArgument1 = __SytaZaExternalCodec0.__SytaZaWriteBinary(ref writer, arguments.Bar);
                writer.SetArrayItem(argumentsIndex, 1, __sytaZaArgument1);
                return argumentsIndex;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
            {
                return default;
            }

            static uint IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreadRealtimeUpdate0Arguments>.EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadRealtimeUpdate0Arguments arguments)
            {
                return EncodeArguments(ref writer, arguments);
            }
        }

        /// <summary>Invokes JavaScript member <c>onSpreadRealtimeUpdate</c>.</summary>
        /// <param name="subscriberUid">The <c>subscriberUid</c> argument.</param>
        /// <param name="bar">The <c>bar</c> argument.</param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task that completes when the JavaScript member finishes execution.</returns>
        public ValueTask OnSpreadRealtimeUpdateAsync(string subscriberUid, TradingViewSpreadCandleBar bar, CancellationToken cancellationToken = default)
        {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable)
            {
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            }

            // Neither subscriberUid nor bar is checked here; both go straight into the argument
            // record.
            return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreadRealtimeUpdate0Arguments, __SytaZaBinaryOnSpreadRealtimeUpdate0Codec>(__SytaZaBinaryOnSpreadRealtimeUpdate0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreadRealtimeUpdate0Arguments(subscriberUid, bar), cancellationToken);
        }


        /// <summary>
        /// The same theme string is slot 4 of the bot-change arguments; this call sends it alone in
        /// slot 0.
        /// </summary>
        readonly record struct __SytaZaBinaryOnSpreadThemeChanged0Arguments(string Theme);

        readonly struct __SytaZaBinaryOnSpreadThemeChanged0Codec : IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreadThemeChanged0Arguments, JavaScriptBinaryVoid>
        {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadThemeChanged0Arguments arguments)
            {
                // One-slot argument array holding only the theme string.
                uint argumentsIndex = writer.BeginArray(1);
                uint __sytaZaArgument0 = writer.WriteString(arguments.Theme);
                writer.SetArrayItem(argumentsIndex, 0, __sytaZaArgument0);
                return argumentsIndex;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
            {
                return default;
            }

            static uint IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreadThemeChanged0Arguments>.EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinaryOnSpreadThemeChanged0Arguments arguments)
            {
                return EncodeArguments(ref writer, arguments);
            }
        }

        /// <summary>Invokes JavaScript member <c>onSpreadThemeChanged</c>.</summary>
        /// <param name="theme">The <c>theme</c> argument.</param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task that completes when the JavaScript member finishes execution.</returns>
        public ValueTask OnSpreadThemeChangedAsync(string theme, CancellationToken cancellationToken = default)
        {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable)
            {
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            }

            return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreadThemeChanged0Arguments, __SytaZaBinaryOnSpreadThemeChanged0Codec>(__SytaZaBinaryOnSpreadThemeChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreadThemeChanged0Arguments(theme), cancellationToken);
        }

        /// <summary>
        /// Property read: no arguments, and the result is decoded as a handle, giving a
        /// JavaScriptObjectReference.
        /// </summary>
        readonly struct __SytaZaBinaryGetDotnetSpreadBridgeAsyncPropertyCodec : IJavaScriptBinaryCodec<JavaScriptBinaryVoid, JavaScriptObjectReference>
        {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in JavaScriptBinaryVoid arguments)
            {
                return writer.BeginArray(0);
            }

            public static JavaScriptObjectReference DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
            {
                // Nothing checks the value's kind before this call, so what a non-object result
                // does depends on GetHandle.
                return value.GetHandle();
            }

            static uint IJavaScriptBinaryArgumentsCodec<JavaScriptBinaryVoid>.EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in JavaScriptBinaryVoid arguments)
            {
                return EncodeArguments(ref writer, arguments);
            }
        }

        /// <summary>Gets JavaScript property <c>dotnetSpreadBridge</c>.</summary>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task that produces the JavaScript property value.</returns>
        public ValueTask<JavaScriptObjectReference> GetDotnetSpreadBridgeAsync(CancellationToken cancellationToken = default)
        {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable)
            {
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            }

            // Unlike the void calls, InvokeBinaryAsync takes JavaScriptObjectReference as its
            // result type argument and returns a ValueTask of it. The reference it yields is
            // separate from __sytaZaReference, and DisposeAsync does not release it.
            return __sytaZaBinaryInvoker.InvokeBinaryAsync<JavaScriptBinaryVoid, JavaScriptObjectReference, __SytaZaBinaryGetDotnetSpreadBridgeAsyncPropertyCodec>(__SytaZaBinaryGetDotnetSpreadBridgeAsyncPropertyCallSite, __sytaZaReference, new JavaScriptBinaryVoid(), cancellationToken);
        }

        /// <summary>
        /// Holds the reference to store; the setter sends it as its single argument slot.
        /// </summary>
        readonly record struct __SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyArguments(JavaScriptObjectReference Value);

        readonly struct __SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyCodec : IJavaScriptBinaryCodec<__SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyArguments, JavaScriptBinaryVoid>
        {
            public static uint EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyArguments arguments)
            {
                uint argumentsIndex = writer.BeginArray(1);
                // WriteHandle writes the reference as a handle, the counterpart of GetHandle in
                // the getter's codec.
                uint __sytaZaArgument0 = writer.WriteHandle(arguments.Value);
                writer.SetArrayItem(argumentsIndex, 0, __sytaZaArgument0);
                return argumentsIndex;
            }

            public static JavaScriptBinaryVoid DecodeResult(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
            {
                return default;
            }

            static uint IJavaScriptBinaryArgumentsCodec<__SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyArguments>.EncodeArguments(ref JavaScriptBinaryWriter writer, scoped in __SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyArguments arguments)
            {
                return EncodeArguments(ref writer, arguments);
            }
        }

        /// <summary>Sets JavaScript property <c>dotnetSpreadBridge</c>.</summary>
        /// <param name="value">The property value.</param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task that completes when the property value has been stored.</returns>
        public ValueTask SetDotnetSpreadBridgeAsync(JavaScriptObjectReference value, CancellationToken cancellationToken = default)
        {
            if (__sytaZaInvoker is not IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable)
            {
                throw new NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
            }

            // The host does not keep the value it sets, so reading the property back always
            // crosses to JavaScript through GetDotnetSpreadBridgeAsync.
            return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyArguments, __SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyCodec>(__SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyCallSite, __sytaZaReference, new __SytaZaBinarySetDotnetSpreadBridgeAsyncPropertyArguments(value), cancellationToken);
        }
    }
}
