namespace MITEVEX.TradingView.Interop;

public sealed class IxnorenSpreaderLineChartHost : global::SytaZa.JavaScript.Interop.IJavaScriptObjectReferenceProvider, global::System.IAsyncDisposable
{
    private readonly global::SytaZa.JavaScript.Interop.IJavaScriptInvoker __sytaZaInvoker;
    private readonly global::SytaZa.JavaScript.Interop.JavaScriptObjectReference __sytaZaReference;

    internal IxnorenSpreaderLineChartHost(global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker, global::SytaZa.JavaScript.Interop.JavaScriptObjectReference reference)
    {
        __sytaZaInvoker = invoker;
        __sytaZaReference = reference;
    }

    public global::SytaZa.JavaScript.Interop.JavaScriptObjectReference JavaScriptReference => __sytaZaReference;
    internal global::SytaZa.JavaScript.Interop.JavaScriptObjectReference __SytaZaReference => __sytaZaReference;

    public global::System.Threading.Tasks.ValueTask DisposeAsync()
    {
        return __sytaZaInvoker.ReleaseAsync(__sytaZaReference, default);
    }

    public static IxnorenSpreaderLineChartHost FromReference(global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker, global::SytaZa.JavaScript.Interop.JavaScriptObjectReference reference)
    {
        return new IxnorenSpreaderLineChartHost(invoker, reference);
    }

    private static readonly global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallSite __SytaZaBinaryOnSpreaderLineChartBotChanged0CallSite = new(global::SytaZa.JavaScript.Interop.JavaScriptBinaryOperation.GlobalCall, null, "onSpreaderLineChartBotChanged", global::SytaZa.JavaScript.Interop.JavaScriptBinaryResultMode.Void, global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallFlags.None);
    private readonly record struct __SytaZaBinaryOnSpreaderLineChartBotChanged0Arguments(string Name);

    private readonly record struct __SytaZaBinaryOnSpreaderLineChartBotChanged0Codec : global::SytaZa.JavaScript.Interop.IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreaderLineChartBotChanged0Arguments, global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>, global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartBotChanged0Arguments>
    {
        public static uint EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartBotChanged0Arguments arguments)
        {
            var arrayRef = writer.BeginArray(1);
            var itemRef0 = writer.WriteString(arguments.Name);
            writer.SetArrayItem(arrayRef, 0, itemRef0);
            return arrayRef;
        }
        public static global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid DecodeResult(global::SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            return default;
        }
        static uint global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartBotChanged0Arguments>.EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartBotChanged0Arguments arguments) => EncodeArguments(ref writer, in arguments);
    }

    public System.Threading.Tasks.ValueTask OnSpreaderLineChartBotChangedAsync(string name, System.Threading.CancellationToken cancellationToken = default)
    {
        if (__sytaZaInvoker is not global::SytaZa.JavaScript.Interop.IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable) throw new global::System.NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreaderLineChartBotChanged0Arguments, __SytaZaBinaryOnSpreaderLineChartBotChanged0Codec>(__SytaZaBinaryOnSpreaderLineChartBotChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreaderLineChartBotChanged0Arguments(name), cancellationToken);
    }

    private static readonly global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallSite __SytaZaBinaryOnSpreaderLineChartData0CallSite = new(global::SytaZa.JavaScript.Interop.JavaScriptBinaryOperation.GlobalCall, null, "onSpreaderLineChartData", global::SytaZa.JavaScript.Interop.JavaScriptBinaryResultMode.Void, global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallFlags.None);
    private readonly record struct __SytaZaBinaryOnSpreaderLineChartData0Arguments(global::System.Collections.Generic.IReadOnlyList<TradingViewSpreaderLinePoint> Data);

    private readonly record struct __SytaZaBinaryOnSpreaderLineChartData0Codec : global::SytaZa.JavaScript.Interop.IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreaderLineChartData0Arguments, global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>, global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartData0Arguments>
    {
        public static uint EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartData0Arguments arguments)
        {
            var arrayRef = writer.BeginArray(1);
            var childArrayRef0 = writer.BeginArray(arguments.Data.Count);
            for (var index0 = 0; index0 < arguments.Data.Count; index0++)
            {
                var valueRef0 = __SytaZaExternalCodec1.__SytaZaWriteBinary(ref writer, arguments.Data[index0]);
                writer.SetArrayItem(childArrayRef0, index0, valueRef0);
            }
            writer.SetArrayItem(arrayRef, 0, childArrayRef0);
            return arrayRef;
        }
        public static global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid DecodeResult(global::SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            return default;
        }
        static uint global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartData0Arguments>.EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartData0Arguments arguments) => EncodeArguments(ref writer, in arguments);
    }

    public System.Threading.Tasks.ValueTask OnSpreaderLineChartDataAsync(System.Collections.Generic.IReadOnlyList<TradingViewSpreaderLinePoint> data, System.Threading.CancellationToken cancellationToken = default)
    {
        if (__sytaZaInvoker is not global::SytaZa.JavaScript.Interop.IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable) throw new global::System.NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreaderLineChartData0Arguments, __SytaZaBinaryOnSpreaderLineChartData0Codec>(__SytaZaBinaryOnSpreaderLineChartData0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreaderLineChartData0Arguments(data), cancellationToken);
    }

    private static readonly global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallSite __SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0CallSite = new(global::SytaZa.JavaScript.Interop.JavaScriptBinaryOperation.GlobalCall, null, "onSpreaderLineChartMaxPointsChanged", global::SytaZa.JavaScript.Interop.JavaScriptBinaryResultMode.Void, global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallFlags.None);
    private readonly record struct __SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Arguments(double Value);

    private readonly record struct __SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Codec : global::SytaZa.JavaScript.Interop.IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Arguments, global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>, global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Arguments>
    {
        public static uint EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Arguments arguments)
        {
            var arrayRef = writer.BeginArray(1);
            var itemRef0 = writer.WriteNumber(arguments.Value);
            writer.SetArrayItem(arrayRef, 0, itemRef0);
            return arrayRef;
        }
        public static global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid DecodeResult(global::SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            return default;
        }
        static uint global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Arguments>.EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Arguments arguments) => EncodeArguments(ref writer, in arguments);
    }

    public System.Threading.Tasks.ValueTask OnSpreaderLineChartMaxPointsChangedAsync(double value, System.Threading.CancellationToken cancellationToken = default)
    {
        if (__sytaZaInvoker is not global::SytaZa.JavaScript.Interop.IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable) throw new global::System.NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Arguments, __SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Codec>(__SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreaderLineChartMaxPointsChanged0Arguments(value), cancellationToken);
    }

    private static readonly global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallSite __SytaZaBinaryOnSpreaderLineChartPoint0CallSite = new(global::SytaZa.JavaScript.Interop.JavaScriptBinaryOperation.GlobalCall, null, "onSpreaderLineChartPoint", global::SytaZa.JavaScript.Interop.JavaScriptBinaryResultMode.Void, global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallFlags.None);
    private readonly record struct __SytaZaBinaryOnSpreaderLineChartPoint0Arguments(TradingViewSpreaderLinePoint Point);

    private readonly record struct __SytaZaBinaryOnSpreaderLineChartPoint0Codec : global::SytaZa.JavaScript.Interop.IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreaderLineChartPoint0Arguments, global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>, global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartPoint0Arguments>
    {
        public static uint EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartPoint0Arguments arguments)
        {
            var arrayRef = writer.BeginArray(1);
            var itemRef0 = __SytaZaExternalCodec1.__SytaZaWriteBinary(ref writer, arguments.Point);
            writer.SetArrayItem(arrayRef, 0, itemRef0);
            return arrayRef;
        }
        public static global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid DecodeResult(global::SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            return default;
        }
        static uint global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartPoint0Arguments>.EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartPoint0Arguments arguments) => EncodeArguments(ref writer, in arguments);
    }

    public System.Threading.Tasks.ValueTask OnSpreaderLineChartPointAsync(TradingViewSpreaderLinePoint point, System.Threading.CancellationToken cancellationToken = default)
    {
        if (__sytaZaInvoker is not global::SytaZa.JavaScript.Interop.IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable) throw new global::System.NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreaderLineChartPoint0Arguments, __SytaZaBinaryOnSpreaderLineChartPoint0Codec>(__SytaZaBinaryOnSpreaderLineChartPoint0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreaderLineChartPoint0Arguments(point), cancellationToken);
    }

    private static readonly global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallSite __SytaZaBinaryOnSpreaderLineChartReset0CallSite = new(global::SytaZa.JavaScript.Interop.JavaScriptBinaryOperation.GlobalCall, null, "onSpreaderLineChartReset", global::SytaZa.JavaScript.Interop.JavaScriptBinaryResultMode.Void, global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallFlags.None);
    private readonly record struct __SytaZaBinaryOnSpreaderLineChartReset0Codec : global::SytaZa.JavaScript.Interop.IJavaScriptBinaryCodec<global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid, global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>, global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>
    {
        public static uint EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid arguments)
        {
            return writer.BeginArray(0);
        }
        public static global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid DecodeResult(global::SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            return default;
        }
        static uint global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>.EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid arguments) => EncodeArguments(ref writer, in arguments);
    }

    public System.Threading.Tasks.ValueTask OnSpreaderLineChartResetAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        if (__sytaZaInvoker is not global::SytaZa.JavaScript.Interop.IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable) throw new global::System.NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid, __SytaZaBinaryOnSpreaderLineChartReset0Codec>(__SytaZaBinaryOnSpreaderLineChartReset0CallSite, __sytaZaReference, default(global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid), cancellationToken);
    }

    private static readonly global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallSite __SytaZaBinaryOnSpreaderLineChartThemeChanged0CallSite = new(global::SytaZa.JavaScript.Interop.JavaScriptBinaryOperation.GlobalCall, null, "onSpreaderLineChartThemeChanged", global::SytaZa.JavaScript.Interop.JavaScriptBinaryResultMode.Void, global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallFlags.None);
    private readonly record struct __SytaZaBinaryOnSpreaderLineChartThemeChanged0Arguments(string Theme);

    private readonly record struct __SytaZaBinaryOnSpreaderLineChartThemeChanged0Codec : global::SytaZa.JavaScript.Interop.IJavaScriptBinaryCodec<__SytaZaBinaryOnSpreaderLineChartThemeChanged0Arguments, global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>, global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartThemeChanged0Arguments>
    {
        public static uint EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartThemeChanged0Arguments arguments)
        {
            var arrayRef = writer.BeginArray(1);
            var itemRef0 = writer.WriteString(arguments.Theme);
            writer.SetArrayItem(arrayRef, 0, itemRef0);
            return arrayRef;
        }
        public static global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid DecodeResult(global::SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            return default;
        }
        static uint global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinaryOnSpreaderLineChartThemeChanged0Arguments>.EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinaryOnSpreaderLineChartThemeChanged0Arguments arguments) => EncodeArguments(ref writer, in arguments);
    }

    public System.Threading.Tasks.ValueTask OnSpreaderLineChartThemeChangedAsync(string theme, System.Threading.CancellationToken cancellationToken = default)
    {
        if (__sytaZaInvoker is not global::SytaZa.JavaScript.Interop.IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable) throw new global::System.NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinaryOnSpreaderLineChartThemeChanged0Arguments, __SytaZaBinaryOnSpreaderLineChartThemeChanged0Codec>(__SytaZaBinaryOnSpreaderLineChartThemeChanged0CallSite, __sytaZaReference, new __SytaZaBinaryOnSpreaderLineChartThemeChanged0Arguments(theme), cancellationToken);
    }

    private static readonly global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallSite __SytaZaBinaryGetDotnetSpreaderLineChartBridgeAsyncPropertyCallSite = new(global::SytaZa.JavaScript.Interop.JavaScriptBinaryOperation.GetProperty, null, "dotnetSpreaderLineChartBridge", global::SytaZa.JavaScript.Interop.JavaScriptBinaryResultMode.JavaScriptReference, global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallFlags.None);
    private readonly record struct __SytaZaBinaryGetDotnetSpreaderLineChartBridgeAsyncPropertyCodec : global::SytaZa.JavaScript.Interop.IJavaScriptBinaryCodec<global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid, global::SytaZa.JavaScript.Interop.JavaScriptObjectReference>, global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>
    {
        public static uint EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid arguments)
        {
            return writer.BeginArray(0);
        }
        public static global::SytaZa.JavaScript.Interop.JavaScriptObjectReference DecodeResult(global::SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            return value.GetHandle();
        }
        static uint global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>.EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid arguments) => EncodeArguments(ref writer, in arguments);
    }

    public System.Threading.Tasks.ValueTask<global::SytaZa.JavaScript.Interop.JavaScriptObjectReference> GetDotnetSpreaderLineChartBridgeAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        if (__sytaZaInvoker is not global::SytaZa.JavaScript.Interop.IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable) throw new global::System.NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
        return __sytaZaBinaryInvoker.InvokeBinaryAsync<global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid, global::SytaZa.JavaScript.Interop.JavaScriptObjectReference, __SytaZaBinaryGetDotnetSpreaderLineChartBridgeAsyncPropertyCodec>(__SytaZaBinaryGetDotnetSpreaderLineChartBridgeAsyncPropertyCallSite, __sytaZaReference, default(global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid), cancellationToken);
    }

    private static readonly global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallSite __SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyCallSite = new(global::SytaZa.JavaScript.Interop.JavaScriptBinaryOperation.SetProperty, null, "dotnetSpreaderLineChartBridge", global::SytaZa.JavaScript.Interop.JavaScriptBinaryResultMode.Void, global::SytaZa.JavaScript.Interop.JavaScriptBinaryCallFlags.None);
    private readonly record struct __SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyArguments(global::SytaZa.JavaScript.Interop.JavaScriptObjectReference Value);

    private readonly record struct __SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyCodec : global::SytaZa.JavaScript.Interop.IJavaScriptBinaryCodec<__SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyArguments, global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid>, global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyArguments>
    {
        public static uint EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyArguments arguments)
        {
            var arrayRef = writer.BeginArray(1);
            var itemRef0 = writer.WriteHandle(arguments.Value);
            writer.SetArrayItem(arrayRef, 0, itemRef0);
            return arrayRef;
        }
        public static global::SytaZa.JavaScript.Interop.JavaScriptBinaryVoid DecodeResult(global::SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, global::SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            return default;
        }
        static uint global::SytaZa.JavaScript.Interop.IJavaScriptBinaryArgumentsCodec<__SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyArguments>.EncodeArguments(ref global::SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, in __SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyArguments arguments) => EncodeArguments(ref writer, in arguments);
    }

    public System.Threading.Tasks.ValueTask SetDotnetSpreaderLineChartBridgeAsync(global::SytaZa.JavaScript.Interop.JavaScriptObjectReference value, System.Threading.CancellationToken cancellationToken = default)
    {
        if (__sytaZaInvoker is not global::SytaZa.JavaScript.Interop.IJavaScriptBinaryInvoker __sytaZaBinaryInvoker || !__sytaZaBinaryInvoker.IsBinaryInteropAvailable) throw new global::System.NotSupportedException("Generated JavaScript APIs require the binary ABI 3 transport.");
        return __sytaZaBinaryInvoker.InvokeBinaryVoidAsync<__SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyArguments, __SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyCodec>(__SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyCallSite, __sytaZaReference, new __SytaZaBinarySetDotnetSpreaderLineChartBridgeAsyncPropertyArguments(value), cancellationToken);
    }
}
