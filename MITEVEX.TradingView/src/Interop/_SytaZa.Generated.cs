/*
 * Converts the TradingView model records to and from the interop library's binary JavaScript
 * values, with one static codec class per model. Each write method builds an object through a
 * JavaScriptBinaryWriter and returns its uint handle: every value is created first and then
 * attached to the object by slot index and UTF-8 key, in alphabetical key order. Each read method
 * rebuilds the model from a JavaScriptBinaryValue and passes the fields to its constructor by
 * position. The ticket preview codec reuses codec 4 for its lines, and the execution delta codec
 * reuses codec 7 for its upserts. Int64 timestamps travel as JavaScript numbers and are
 * range-checked in both directions.
 */
#nullable enable

namespace MITEVEX.TradingView.Interop;

using global::System;
using global::System.Collections.Generic;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Versioning;
using global::SytaZa.JavaScript.Interop;

/// <summary>
/// Codec for TradingViewSpreadCandleBar: four price numbers plus a time field that must fit the
/// JavaScript safe-integer range.
/// </summary>
internal static class __SytaZaExternalCodec0
{
    /// <summary>
    /// Rejects a null model before BeginObject, so no partial object is started. Slot index __i
    /// runs 0 to 4, matching the count of 5 given to BeginObject; adding a property means raising
    /// that count too.
    /// </summary>
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewSpreadCandleBar value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int __propertyCount = 5;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        double __p0 = value.Close;
        uint __v0 = writer.WriteNumber(__p0);
        writer.SetObjectProperty(__object, __i++, "close"u8, __v0);
        double __p1 = value.High;
        uint __v1 = writer.WriteNumber(__p1);
        writer.SetObjectProperty(__object, __i++, "high"u8, __v1);
        double __p2 = value.Low;
        uint __v2 = writer.WriteNumber(__p2);
        writer.SetObjectProperty(__object, __i++, "low"u8, __v2);
        double __p3 = value.Open;
        uint __v3 = writer.WriteNumber(__p3);
        writer.SetObjectProperty(__object, __i++, "open"u8, __v3);
        // Time is checked before WriteNumber runs. For example, 1700000000000 passes unchanged,
        // while 9007199254740992 throws OverflowException and no time value is written.
        double __p4 = __SytaZaWriteInt64(value.Time);
        uint __v4 = writer.WriteNumber(__p4);
        writer.SetObjectProperty(__object, __i++, "time"u8, __v4);
        return __object;
    }

    /// <summary>
    /// Every key is read with GetRequiredProperty. The constructor receives (time, open, high, low,
    /// close) by position. Because all five are doubles, reordering the arguments would compile and
    /// silently swap prices.
    /// </summary>
    internal static global::MITEVEX.TradingView.TradingViewSpreadCandleBar __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        double __p0 = value.GetRequiredProperty("close"u8).GetNumber();
        double __p1 = value.GetRequiredProperty("high"u8).GetNumber();
        double __p2 = value.GetRequiredProperty("low"u8).GetNumber();
        double __p3 = value.GetRequiredProperty("open"u8).GetNumber();
        double __p4 = value.GetRequiredProperty("time"u8).GetNumber();
        return new global::MITEVEX.TradingView.TradingViewSpreadCandleBar(__SytaZaReadInt64(__p4), __p3, __p1, __p2, __p0);
    }

    /// <summary>
    /// The limit 9007199254740991 is 2^53 − 1, the largest magnitude up to which a double can hold
    /// every integer exactly. Past it, 9007199254740993 would turn into 9007199254740992. Inside
    /// the range, the implicit long-to-double return is exact.
    /// </summary>
    private static double __SytaZaWriteInt64(long value)
    {
        if (value is < -9007199254740991L or > 9007199254740991L)
        {
            throw new OverflowException("Int64 value is outside the JavaScript safe-integer range [-9007199254740991, 9007199254740991].");
        }

        return value;
    }

    /// <summary>
    /// Null stays null; any other value goes through the same range check.
    /// </summary>
    private static double? __SytaZaWriteInt64(long? value)
    {
        return value is null ? null : __SytaZaWriteInt64(value.Value);
    }

    /// <summary>
    /// Accepts only whole numbers inside ±(2^53 − 1). A value of 1.5 truncates to 1 and fails the
    /// equality test. NaN also fails that test, because NaN never equals Truncate(NaN). ±Infinity
    /// fails the range test. A value of -0.0 passes and becomes 0. Since the value is whole and in
    /// range, the cast cannot lose anything.
    /// </summary>
    private static long __SytaZaReadInt64(double value)
    {
        if (value is < -9007199254740991.0 or > 9007199254740991.0 || value != Math.Truncate(value))
        {
            throw new OverflowException("JavaScript number must be a finite integer in [-9007199254740991, 9007199254740991] to read an Int64 property.");
        }

        return (long)value;
    }

    /// <summary>
    /// Null stays null; any other value goes through the same whole-number and range checks.
    /// </summary>
    private static long? __SytaZaReadInt64(double? value)
    {
        return value is null ? null : __SytaZaReadInt64(value.Value);
    }
}

/// <summary>
/// Codec for TradingViewSpreaderLinePoint: four optional spread numbers plus a required,
/// range-checked time.
/// </summary>
internal static class __SytaZaExternalCodec1
{
    /// <summary>
    /// Null spread values are written as an explicit JavaScript null, not left out, so all five
    /// keys are always present in the written object.
    /// </summary>
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewSpreaderLinePoint value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int __propertyCount = 5;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        double? __p0 = value.SpreadAtWhichToBuyTakerTaker;
        uint __v0 = __p0 is null ? writer.WriteNull() : writer.WriteNumber(__p0.Value);
        writer.SetObjectProperty(__object, __i++, "spreadAtWhichToBuyTakerTaker"u8, __v0);
        double? __p1 = value.SpreadAtWhichToSellTakerTaker;
        uint __v1 = __p1 is null ? writer.WriteNull() : writer.WriteNumber(__p1.Value);
        writer.SetObjectProperty(__object, __i++, "spreadAtWhichToSellTakerTaker"u8, __v1);
        double? __p2 = value.SpreadBidPriceInBps;
        uint __v2 = __p2 is null ? writer.WriteNull() : writer.WriteNumber(__p2.Value);
        writer.SetObjectProperty(__object, __i++, "spreadBidPriceInBps"u8, __v2);
        double? __p3 = value.SpreadOfferPriceInBps;
        uint __v3 = __p3 is null ? writer.WriteNull() : writer.WriteNumber(__p3.Value);
        writer.SetObjectProperty(__object, __i++, "spreadOfferPriceInBps"u8, __v3);
        double __p4 = __SytaZaWriteInt64(value.Time);
        uint __v4 = writer.WriteNumber(__p4);
        writer.SetObjectProperty(__object, __i++, "time"u8, __v4);
        return __object;
    }

    internal static global::MITEVEX.TradingView.TradingViewSpreaderLinePoint __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        // A missing key, a NotPresent value, null and undefined all read back as null; only other
        // kinds reach GetNumber. As a result, a value written as null round-trips to null. The
        // same pattern is used for the next three keys.
        double? __p0 = value.TryGetProperty("spreadAtWhichToBuyTakerTaker"u8, out var __v0) && __v0.Kind != JavaScriptBinaryValueKind.NotPresent ? __v0.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? default(double?) : __v0.GetNumber() : default(double?);
        double? __p1 = value.TryGetProperty("spreadAtWhichToSellTakerTaker"u8, out var __v1) && __v1.Kind != JavaScriptBinaryValueKind.NotPresent ? __v1.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? default(double?) : __v1.GetNumber() : default(double?);
        double? __p2 = value.TryGetProperty("spreadBidPriceInBps"u8, out var __v2) && __v2.Kind != JavaScriptBinaryValueKind.NotPresent ? __v2.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? default(double?) : __v2.GetNumber() : default(double?);
        double? __p3 = value.TryGetProperty("spreadOfferPriceInBps"u8, out var __v3) && __v3.Kind != JavaScriptBinaryValueKind.NotPresent ? __v3.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? default(double?) : __v3.GetNumber() : default(double?);
        // Time is the only required key in this model.
        double __p4 = value.GetRequiredProperty("time"u8).GetNumber();
        // Constructor order is (time, bid bps, offer bps, buy taker-taker, sell taker-taker),
        // which differs from the alphabetical read order, so the positions must be kept aligned by
        // hand.
        return new global::MITEVEX.TradingView.TradingViewSpreaderLinePoint(__SytaZaReadInt64(__p4), __p2, __p3, __p0, __p1);
    }

    /// <summary>
    /// Same safe-integer check as the Int64 helpers in __SytaZaExternalCodec0.
    /// </summary>
    private static double __SytaZaWriteInt64(long value)
    {
        if (value is < -9007199254740991L or > 9007199254740991L)
        {
            throw new OverflowException("Int64 value is outside the JavaScript safe-integer range [-9007199254740991, 9007199254740991].");
        }

        return value;
    }

    private static double? __SytaZaWriteInt64(long? value)
    {
        return value is null ? null : __SytaZaWriteInt64(value.Value);
    }

    private static long __SytaZaReadInt64(double value)
    {
        if (value is < -9007199254740991.0 or > 9007199254740991.0 || value != Math.Truncate(value))
        {
            throw new OverflowException("JavaScript number must be a finite integer in [-9007199254740991, 9007199254740991] to read an Int64 property.");
        }

        return (long)value;
    }

    private static long? __SytaZaReadInt64(double? value)
    {
        return value is null ? null : __SytaZaReadInt64(value.Value);
    }
}

/// <summary>
/// Codec for TradingViewBar: OHLC prices, a millisecond time and a volume.
/// </summary>
internal static class __SytaZaExternalCodec2
{
    /// <summary>
    /// Six slots are used. Unlike the other write methods, this one makes no null check on value
    /// before reading its properties.
    /// </summary>
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewBar value)
    {
        int __propertyCount = 6;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        double __p0 = value.Close;
        uint __v0 = writer.WriteNumber(__p0);
        writer.SetObjectProperty(__object, __i++, "close"u8, __v0);
        double __p1 = value.High;
        uint __v1 = writer.WriteNumber(__p1);
        writer.SetObjectProperty(__object, __i++, "high"u8, __v1);
        double __p2 = value.Low;
        uint __v2 = writer.WriteNumber(__p2);
        writer.SetObjectProperty(__object, __i++, "low"u8, __v2);
        double __p3 = value.Open;
        uint __v3 = writer.WriteNumber(__p3);
        writer.SetObjectProperty(__object, __i++, "open"u8, __v3);
        // The C# property TimeMilliseconds is written under the key "time", so the property name
        // and the wire key differ for this field.
        double __p4 = __SytaZaWriteInt64(value.TimeMilliseconds);
        uint __v4 = writer.WriteNumber(__p4);
        writer.SetObjectProperty(__object, __i++, "time"u8, __v4);
        double __p5 = value.Volume;
        uint __v5 = writer.WriteNumber(__p5);
        // Volume is always written, so any object produced by this codec satisfies the presence
        // check in the read method.
        writer.SetObjectProperty(__object, __i++, "volume"u8, __v5);
        return __object;
    }

    internal static global::MITEVEX.TradingView.TradingViewBar __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        double __p0 = value.GetRequiredProperty("close"u8).GetNumber();
        double __p1 = value.GetRequiredProperty("high"u8).GetNumber();
        double __p2 = value.GetRequiredProperty("low"u8).GetNumber();
        double __p3 = value.GetRequiredProperty("open"u8).GetNumber();
        double __p4 = value.GetRequiredProperty("time"u8).GetNumber();
        // Volume is read asymmetrically. An absent key throws InvalidOperationException instead of
        // defaulting. Any present value goes straight to GetNumber, with no null or undefined
        // branch like the one used for the optional fields in codec 1.
        double __p5 = value.TryGetProperty("volume"u8, out var __v0) && __v0.Kind != JavaScriptBinaryValueKind.NotPresent ? __v0.GetNumber() : throw new InvalidOperationException("Missing optional property 'volume' is rejected by the external model policy.");
        // Constructor order is (time, open, high, low, close, volume); every argument except time
        // is a double, so a swap would not be caught at compile time.
        return new global::MITEVEX.TradingView.TradingViewBar(__SytaZaReadInt64(__p4), __p3, __p1, __p2, __p0, __p5);
    }

    /// <summary>
    /// Same safe-integer check as the Int64 helpers in __SytaZaExternalCodec0.
    /// </summary>
    private static double __SytaZaWriteInt64(long value)
    {
        if (value is < -9007199254740991L or > 9007199254740991L)
        {
            throw new OverflowException("Int64 value is outside the JavaScript safe-integer range [-9007199254740991, 9007199254740991].");
        }

        return value;
    }

    private static double? __SytaZaWriteInt64(long? value)
    {
        return value is null ? null : __SytaZaWriteInt64(value.Value);
    }

    private static long __SytaZaReadInt64(double value)
    {
        if (value is < -9007199254740991.0 or > 9007199254740991.0 || value != Math.Truncate(value))
        {
            throw new OverflowException("JavaScript number must be a finite integer in [-9007199254740991, 9007199254740991] to read an Int64 property.");
        }

        return (long)value;
    }

    private static long? __SytaZaReadInt64(double? value)
    {
        return value is null ? null : __SytaZaReadInt64(value.Value);
    }
}

/// <summary>
/// Codec for TradingViewInstrumentInfo. It has no Int64 fields, so it carries no range helpers.
/// </summary>
internal static class __SytaZaExternalCodec3
{
    /// <summary>
    /// The three currency and unit strings go through WriteString with no null branch. The four
    /// quantity and price numbers are written as null or as a number.
    /// </summary>
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewInstrumentInfo value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int __propertyCount = 7;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        string __p0 = value.BaseCurrency;
        uint __v0 = writer.WriteString(__p0);
        writer.SetObjectProperty(__object, __i++, "baseCurrency"u8, __v0);
        double? __p1 = value.LastPrice;
        uint __v1 = __p1 is null ? writer.WriteNull() : writer.WriteNumber(__p1.Value);
        writer.SetObjectProperty(__object, __i++, "lastPrice"u8, __v1);
        double? __p2 = value.MaximumQuantity;
        uint __v2 = __p2 is null ? writer.WriteNull() : writer.WriteNumber(__p2.Value);
        writer.SetObjectProperty(__object, __i++, "maximumQuantity"u8, __v2);
        double? __p3 = value.MinimumQuantity;
        uint __v3 = __p3 is null ? writer.WriteNull() : writer.WriteNumber(__p3.Value);
        writer.SetObjectProperty(__object, __i++, "minimumQuantity"u8, __v3);
        double? __p4 = value.QuantityStep;
        uint __v4 = __p4 is null ? writer.WriteNull() : writer.WriteNumber(__p4.Value);
        writer.SetObjectProperty(__object, __i++, "quantityStep"u8, __v4);
        string __p5 = value.QuantityUnit;
        uint __v5 = writer.WriteString(__p5);
        writer.SetObjectProperty(__object, __i++, "quantityUnit"u8, __v5);
        string __p6 = value.QuoteCurrency;
        uint __v6 = writer.WriteString(__p6);
        writer.SetObjectProperty(__object, __i++, "quoteCurrency"u8, __v6);
        return __object;
    }

    internal static global::MITEVEX.TradingView.TradingViewInstrumentInfo __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        // The string keys baseCurrency, quantityUnit and quoteCurrency are required. Each of the
        // four optional numbers maps a missing, null or undefined value to null.
        string __p0 = value.GetRequiredProperty("baseCurrency"u8).GetString();
        double? __p1 = value.TryGetProperty("lastPrice"u8, out var __v0) && __v0.Kind != JavaScriptBinaryValueKind.NotPresent ? __v0.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? default(double?) : __v0.GetNumber() : default(double?);
        double? __p2 = value.TryGetProperty("maximumQuantity"u8, out var __v1) && __v1.Kind != JavaScriptBinaryValueKind.NotPresent ? __v1.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? default(double?) : __v1.GetNumber() : default(double?);
        double? __p3 = value.TryGetProperty("minimumQuantity"u8, out var __v2) && __v2.Kind != JavaScriptBinaryValueKind.NotPresent ? __v2.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? default(double?) : __v2.GetNumber() : default(double?);
        double? __p4 = value.TryGetProperty("quantityStep"u8, out var __v3) && __v3.Kind != JavaScriptBinaryValueKind.NotPresent ? __v3.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? default(double?) : __v3.GetNumber() : default(double?);
        string __p5 = value.GetRequiredProperty("quantityUnit"u8).GetString();
        string __p6 = value.GetRequiredProperty("quoteCurrency"u8).GetString();
        // Constructor order is (lastPrice, quantityStep, minimumQuantity, maximumQuantity,
        // quantityUnit, baseCurrency, quoteCurrency), not the alphabetical key order.
        return new global::MITEVEX.TradingView.TradingViewInstrumentInfo(__p1, __p4, __p3, __p2, __p5, __p0, __p6);
    }
}

/// <summary>
/// Codec for TradingViewTicketPreviewLine; all eight keys are required when reading.
/// </summary>
internal static class __SytaZaExternalCodec4
{
    /// <summary>
    /// Eight slots are used: one boolean, five strings and two numbers, each written in
    /// alphabetical key order.
    /// </summary>
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewTicketPreviewLine value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int __propertyCount = 8;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        bool __p0 = value.Editable;
        uint __v0 = writer.WriteBoolean(__p0);
        writer.SetObjectProperty(__object, __i++, "editable"u8, __v0);
        string __p1 = value.Id;
        uint __v1 = writer.WriteString(__p1);
        writer.SetObjectProperty(__object, __i++, "id"u8, __v1);
        string __p2 = value.Label;
        uint __v2 = writer.WriteString(__p2);
        writer.SetObjectProperty(__object, __i++, "label"u8, __v2);
        double __p3 = value.Price;
        uint __v3 = writer.WriteNumber(__p3);
        writer.SetObjectProperty(__object, __i++, "price"u8, __v3);
        double __p4 = value.Quantity;
        uint __v4 = writer.WriteNumber(__p4);
        writer.SetObjectProperty(__object, __i++, "quantity"u8, __v4);
        string __p5 = value.Role;
        uint __v5 = writer.WriteString(__p5);
        writer.SetObjectProperty(__object, __i++, "role"u8, __v5);
        string __p6 = value.Side;
        uint __v6 = writer.WriteString(__p6);
        writer.SetObjectProperty(__object, __i++, "side"u8, __v6);
        string __p7 = value.Tooltip;
        uint __v7 = writer.WriteString(__p7);
        writer.SetObjectProperty(__object, __i++, "tooltip"u8, __v7);
        return __object;
    }

    internal static global::MITEVEX.TradingView.TradingViewTicketPreviewLine __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        bool __p0 = value.GetRequiredProperty("editable"u8).GetBoolean();
        string __p1 = value.GetRequiredProperty("id"u8).GetString();
        string __p2 = value.GetRequiredProperty("label"u8).GetString();
        double __p3 = value.GetRequiredProperty("price"u8).GetNumber();
        double __p4 = value.GetRequiredProperty("quantity"u8).GetNumber();
        string __p5 = value.GetRequiredProperty("role"u8).GetString();
        string __p6 = value.GetRequiredProperty("side"u8).GetString();
        string __p7 = value.GetRequiredProperty("tooltip"u8).GetString();
        // Constructor order is (id, role, side, price, quantity, label, tooltip, editable).
        // Several of these are strings, so a swap among them would still compile.
        return new global::MITEVEX.TradingView.TradingViewTicketPreviewLine(__p1, __p5, __p6, __p3, __p4, __p2, __p7, __p0);
    }
}

/// <summary>
/// Codec for TradingViewTicketPreview, whose only key "lines" holds an array of lines encoded by
/// __SytaZaExternalCodec4.
/// </summary>
internal static class __SytaZaExternalCodec5
{
    /// <summary>
    /// The array is sized from Lines.Count. Each line is written first by codec 4, and the handle
    /// it returns is placed at the same index, so an empty list gives an empty array. A null line
    /// makes codec 4 throw ArgumentNullException partway through the array.
    /// </summary>
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewTicketPreview value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int __propertyCount = 1;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        IReadOnlyList<global::MITEVEX.TradingView.TradingViewTicketPreviewLine> __p0 = value.Lines;
        uint __v0 = writer.BeginArray(__p0.Count);
        for (int __arrayIndex = 0; __arrayIndex < __p0.Count; __arrayIndex++)
        {
            uint __item = __SytaZaExternalCodec4.__SytaZaWriteBinary(ref writer, __p0[__arrayIndex]);
            writer.SetArrayItem(__v0, __arrayIndex, __item);
        }
        // The array is attached to the object only after all of its items are filled in.
        writer.SetObjectProperty(__object, __i++, "lines"u8, __v0);
        return __object;
    }

    internal static global::MITEVEX.TradingView.TradingViewTicketPreview __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        // The result array's length comes from the Count of the "lines" value; a count of zero
        // yields an empty array and skips the loop.
        global::MITEVEX.TradingView.TradingViewTicketPreviewLine[] __p0 = new global::MITEVEX.TradingView.TradingViewTicketPreviewLine[value.GetRequiredProperty("lines"u8).Count];
        for (int __i = 0; __i < __p0.Length; __i++)
        {
            // The "lines" property is looked up again on every pass. The invoker is passed on to
            // codec 4 unchanged.
            global::MITEVEX.TradingView.TradingViewTicketPreviewLine __item = __SytaZaExternalCodec4.__SytaZaReadBinary(value.GetRequiredProperty("lines"u8).GetArrayItem(__i), invoker);
            __p0[__i] = __item;
        }
        return new global::MITEVEX.TradingView.TradingViewTicketPreview(__p0);
    }
}

/// <summary>
/// Codec for TradingViewBrokerCommandResult: two flags and an optional message.
/// </summary>
internal static class __SytaZaExternalCodec6
{
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewBrokerCommandResult value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int __propertyCount = 3;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        bool __p0 = value.Canceled;
        uint __v0 = writer.WriteBoolean(__p0);
        writer.SetObjectProperty(__object, __i++, "canceled"u8, __v0);
        string? __p1 = value.Message;
        // A null message is written as a JavaScript null, so the key is still present.
        uint __v1 = __p1 is null ? writer.WriteNull() : writer.WriteString(__p1);
        writer.SetObjectProperty(__object, __i++, "message"u8, __v1);
        bool __p2 = value.Succeeded;
        uint __v2 = writer.WriteBoolean(__p2);
        writer.SetObjectProperty(__object, __i++, "succeeded"u8, __v2);
        return __object;
    }

    internal static global::MITEVEX.TradingView.TradingViewBrokerCommandResult __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        bool __p0 = value.GetRequiredProperty("canceled"u8).GetBoolean();
        // A missing, null or undefined message all read back as null; any other kind goes through
        // GetString.
        string? __p1 = value.TryGetProperty("message"u8, out var __v0) && __v0.Kind != JavaScriptBinaryValueKind.NotPresent ? __v0.Kind is JavaScriptBinaryValueKind.Null or JavaScriptBinaryValueKind.Undefined ? null : __v0.GetString() : null;
        bool __p2 = value.GetRequiredProperty("succeeded"u8).GetBoolean();
        // Constructor order is (succeeded, canceled, message). Both flags are booleans, so
        // swapping them would compile and invert the result silently.
        return new global::MITEVEX.TradingView.TradingViewBrokerCommandResult(__p2, __p0, __p1);
    }
}

/// <summary>
/// Codec for TradingViewBrokerExecution; its time field is range-checked the same way as in the
/// other Int64 codecs.
/// </summary>
internal static class __SytaZaExternalCodec7
{
    /// <summary>
    /// Six slots in alphabetical key order; a null model is rejected before BeginObject.
    /// </summary>
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewBrokerExecution value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int __propertyCount = 6;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        string __p0 = value.Key;
        uint __v0 = writer.WriteString(__p0);
        writer.SetObjectProperty(__object, __i++, "key"u8, __v0);
        double __p1 = value.Price;
        uint __v1 = writer.WriteNumber(__p1);
        writer.SetObjectProperty(__object, __i++, "price"u8, __v1);
        double __p2 = value.Quantity;
        uint __v2 = writer.WriteNumber(__p2);
        writer.SetObjectProperty(__object, __i++, "quantity"u8, __v2);
        string __p3 = value.Side;
        uint __v3 = writer.WriteString(__p3);
        writer.SetObjectProperty(__object, __i++, "side"u8, __v3);
        string __p4 = value.Symbol;
        uint __v4 = writer.WriteString(__p4);
        writer.SetObjectProperty(__object, __i++, "symbol"u8, __v4);
        // A time beyond ±9007199254740991 throws OverflowException here, which aborts the
        // enclosing delta write as well when this is called from codec 8.
        double __p5 = __SytaZaWriteInt64(value.Time);
        uint __v5 = writer.WriteNumber(__p5);
        writer.SetObjectProperty(__object, __i++, "time"u8, __v5);
        return __object;
    }

    internal static global::MITEVEX.TradingView.TradingViewBrokerExecution __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        string __p0 = value.GetRequiredProperty("key"u8).GetString();
        double __p1 = value.GetRequiredProperty("price"u8).GetNumber();
        double __p2 = value.GetRequiredProperty("quantity"u8).GetNumber();
        string __p3 = value.GetRequiredProperty("side"u8).GetString();
        string __p4 = value.GetRequiredProperty("symbol"u8).GetString();
        double __p5 = value.GetRequiredProperty("time"u8).GetNumber();
        // Constructor order is (key, symbol, price, quantity, side, time).
        return new global::MITEVEX.TradingView.TradingViewBrokerExecution(__p0, __p4, __p1, __p2, __p3, __SytaZaReadInt64(__p5));
    }

    /// <summary>
    /// Same safe-integer check as the Int64 helpers in __SytaZaExternalCodec0.
    /// </summary>
    private static double __SytaZaWriteInt64(long value)
    {
        if (value is < -9007199254740991L or > 9007199254740991L)
        {
            throw new OverflowException("Int64 value is outside the JavaScript safe-integer range [-9007199254740991, 9007199254740991].");
        }

        return value;
    }

    private static double? __SytaZaWriteInt64(long? value)
    {
        return value is null ? null : __SytaZaWriteInt64(value.Value);
    }

    private static long __SytaZaReadInt64(double value)
    {
        if (value is < -9007199254740991.0 or > 9007199254740991.0 || value != Math.Truncate(value))
        {
            throw new OverflowException("JavaScript number must be a finite integer in [-9007199254740991, 9007199254740991] to read an Int64 property.");
        }

        return (long)value;
    }

    private static long? __SytaZaReadInt64(double? value)
    {
        return value is null ? null : __SytaZaReadInt64(value.Value);
    }
}

/// <summary>
/// Codec for TradingViewBrokerExecutionDelta: a list of removed execution keys plus a list of
/// executions to insert or replace.
/// </summary>
internal static class __SytaZaExternalCodec8
{
    /// <summary>
    /// Two arrays are built in turn: deletedKeys as plain strings, then upserts through codec 7.
    /// Each array is attached to the object only after it is filled.
    /// </summary>
    internal static uint __SytaZaWriteBinary(ref JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewBrokerExecutionDelta value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int __propertyCount = 2;
        uint __object = writer.BeginObject(__propertyCount);
        int __i = 0;
        IReadOnlyList<string> __p0 = value.DeletedKeys;
        uint __v0 = writer.BeginArray(__p0.Count);
        for (int __arrayIndex = 0; __arrayIndex < __p0.Count; __arrayIndex++)
        {
            uint __item = writer.WriteString(__p0[__arrayIndex]);
            writer.SetArrayItem(__v0, __arrayIndex, __item);
        }
        writer.SetObjectProperty(__object, __i++, "deletedKeys"u8, __v0);
        IReadOnlyList<global::MITEVEX.TradingView.TradingViewBrokerExecution> __p1 = value.Upserts;
        uint __v1 = writer.BeginArray(__p1.Count);
        for (int __arrayIndex = 0; __arrayIndex < __p1.Count; __arrayIndex++)
        {
            uint __item = __SytaZaExternalCodec7.__SytaZaWriteBinary(ref writer, __p1[__arrayIndex]);
            writer.SetArrayItem(__v1, __arrayIndex, __item);
        }
        writer.SetObjectProperty(__object, __i++, "upserts"u8, __v1);
        return __object;
    }

    internal static global::MITEVEX.TradingView.TradingViewBrokerExecutionDelta __SytaZaReadBinary(JavaScriptBinaryValue value, IJavaScriptInvoker invoker)
    {
        // Each deleted key is read as a string. The "deletedKeys" property is looked up again on
        // every pass, and a count of zero gives an empty array.
        string[] __p0 = new string[value.GetRequiredProperty("deletedKeys"u8).Count];
        for (int __i = 0; __i < __p0.Length; __i++)
        {
            string __item = value.GetRequiredProperty("deletedKeys"u8).GetArrayItem(__i).GetString();
            __p0[__i] = __item;
        }
        // Upserts are decoded by codec 7, so every execution time passes the whole-number and
        // range check there.
        global::MITEVEX.TradingView.TradingViewBrokerExecution[] __p1 = new global::MITEVEX.TradingView.TradingViewBrokerExecution[value.GetRequiredProperty("upserts"u8).Count];
        for (int __i = 0; __i < __p1.Length; __i++)
        {
            global::MITEVEX.TradingView.TradingViewBrokerExecution __item = __SytaZaExternalCodec7.__SytaZaReadBinary(value.GetRequiredProperty("upserts"u8).GetArrayItem(__i), invoker);
            __p1[__i] = __item;
        }
        // The constructor takes upserts first and deletedKeys second, which is the reverse of both
        // the key order and the read order above.
        return new global::MITEVEX.TradingView.TradingViewBrokerExecutionDelta(__p1, __p0);
    }
}
