/*
 * Converts four broker records (account, order, position, and a state that bundles them) to and
 * from a JavaScript binary object form through SytaZa's JavaScriptBinaryWriter and
 * JavaScriptBinaryValue. Each writer opens an object with a fixed slot count, writes each member
 * as a node, and attaches it under its camelCase name in alphabetical slot order. It returns the
 * object's uint handle so a parent can nest it. Each reader looks members up by name, turns
 * missing, undefined or null optional members into C# null, and builds the record with named
 * constructor arguments. The state codec hands work to the other three, passing the same writer by
 * ref and the same invoker down, and update times are checked against the JavaScript safe-integer
 * range in both directions.
 */
#nullable enable

namespace MITEVEX.TradingView.Interop
{
    /// <summary>
    /// Converts TradingViewBrokerAccount; besides direct use, __SytaZaExternalCodec12 calls it for
    /// the state's account property.
    /// </summary>
    internal static class __SytaZaExternalCodec9
    {
        /// <summary>
        /// Writes an account as a 13-slot object and returns the handle from BeginObject, which a
        /// caller attaches as a node with SetObjectProperty or SetArrayItem. A null account throws
        /// ArgumentNullException before BeginObject is reached.
        /// </summary>
        internal static uint __SytaZaWriteBinary(ref SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewBrokerAccount value)
        {
            global::System.ArgumentNullException.ThrowIfNull(value);
            // Must equal the number of SetObjectProperty calls below, 13 here. __sytaZaNext
            // hands out slots 0 to 12 in write order, so adding or removing a member means
            // changing this constant too.
            const int __SytaZaCapacity = 13;
            // The object is begun before any member node is written; its handle is what the method
            // finally returns, and every member node below is attached to it by slot index.
            var __sytaZaPayload = writer.BeginObject(__SytaZaCapacity);
            var __sytaZaNext = 0;
            var __sytaZaMember0 = value.BaseCurrency;
            var __sytaZaMember0Node = writer.WriteString(__sytaZaMember0);
            // Slot order is the statement order, which is alphabetical by JavaScript name, not the
            // constructor's parameter order; the reader looks names up, so it does not depend on
            // these slots.
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "baseCurrency"u8, __sytaZaMember0Node);
            var __sytaZaMember1 = value.Id;
            var __sytaZaMember1Node = writer.WriteString(__sytaZaMember1);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "id"u8, __sytaZaMember1Node);
            var __sytaZaMember2 = value.MaximumQuantity;
            // A nullable number becomes an explicit JavaScript null rather than an omitted
            // property, so the written object always carries all 13 names; for example a null
            // MaximumQuantity gives maximumQuantity: null, and 250.0 gives the number 250.
            var __sytaZaMember2Node = __sytaZaMember2 is null
                    ? writer.WriteNull()
                    : writer.WriteNumber(__sytaZaMember2.GetValueOrDefault());
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "maximumQuantity"u8, __sytaZaMember2Node);
            var __sytaZaMember3 = value.MinimumQuantity;
            var __sytaZaMember3Node = __sytaZaMember3 is null
                    ? writer.WriteNull()
                    : writer.WriteNumber(__sytaZaMember3.GetValueOrDefault());
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "minimumQuantity"u8, __sytaZaMember3Node);
            var __sytaZaMember4 = value.Name;
            var __sytaZaMember4Node = writer.WriteString(__sytaZaMember4);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "name"u8, __sytaZaMember4Node);
            var __sytaZaMember5 = value.PriceStep;
            var __sytaZaMember5Node = __sytaZaMember5 is null
                    ? writer.WriteNull()
                    : writer.WriteNumber(__sytaZaMember5.GetValueOrDefault());
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "priceStep"u8, __sytaZaMember5Node);
            var __sytaZaMember6 = value.QuantityStep;
            var __sytaZaMember6Node = __sytaZaMember6 is null
                    ? writer.WriteNull()
                    : writer.WriteNumber(__sytaZaMember6.GetValueOrDefault());
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "quantityStep"u8, __sytaZaMember6Node);
            var __sytaZaMember7 = value.QuantityUnit;
            var __sytaZaMember7Node = writer.WriteString(__sytaZaMember7);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "quantityUnit"u8, __sytaZaMember7Node);
            var __sytaZaMember8 = value.QuoteCurrency;
            var __sytaZaMember8Node = writer.WriteString(__sytaZaMember8);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "quoteCurrency"u8, __sytaZaMember8Node);
            var __sytaZaMember9 = value.SupportsPositionClose;
            // Booleans are written directly with no null case, and the reader fetches them back
            // with GetBoolean from required properties.
            var __sytaZaMember9Node = writer.WriteBoolean(__sytaZaMember9);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "supportsPositionClose"u8, __sytaZaMember9Node);
            var __sytaZaMember10 = value.Symbol;
            var __sytaZaMember10Node = writer.WriteString(__sytaZaMember10);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "symbol"u8, __sytaZaMember10Node);
            var __sytaZaMember11 = value.TradingDisabledReason;
            // TradingDisabledReason is the only string member here with a null branch; a null
            // reason is written as JavaScript null and read back as null.
            var __sytaZaMember11Node = __sytaZaMember11 is null
                    ? writer.WriteNull()
                    : writer.WriteString(__sytaZaMember11);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "tradingDisabledReason"u8, __sytaZaMember11Node);
            var __sytaZaMember12 = value.TradingEnabled;
            var __sytaZaMember12Node = writer.WriteBoolean(__sytaZaMember12);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "tradingEnabled"u8, __sytaZaMember12Node);
            return __sytaZaPayload;
        }

        /// <summary>
        /// Rebuilds an account from a JavaScript object value. Eight members are fetched through
        /// GetRequiredProperty and five nullable ones through TryGetProperty. All values are read
        /// into locals first, so the account is only constructed once every read has succeeded.
        /// </summary>
        internal static global::MITEVEX.TradingView.TradingViewBrokerAccount __SytaZaReadBinary(SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            // Required members are fetched by name and then converted with GetString, GetNumber or
            // GetBoolean; what an absent name or a wrong kind does is decided by those SytaZa
            // calls.
            var __sytaZaMember0Value = value.GetRequiredProperty("baseCurrency"u8);
            var __sytaZaMember0Read = __sytaZaMember0Value.GetString();
            var __sytaZaMember1Value = value.GetRequiredProperty("id"u8);
            var __sytaZaMember1Read = __sytaZaMember1Value.GetString();
            // Declared before the branch so both paths assign it; it ends as null when the
            // property is absent, holds undefined, or holds null, and as the number otherwise, so
            // maximumQuantity: 100 gives 100.0.
            double? __sytaZaMember2Read;
            // A failed TryGetProperty and a present-but-undefined value both fall to the else
            // branch, so a missing name and an explicit undefined are treated alike.
            if (value.TryGetProperty("maximumQuantity"u8, out var __sytaZaMember2Value) && __sytaZaMember2Value.Kind != SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined)
            {
                var __sytaZaMember2Kind = __sytaZaMember2Value.Kind;
                var __sytaZaMember2IsNull = __sytaZaMember2Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined
                    || __sytaZaMember2Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null;
                // An explicit JavaScript null still has to become a C# null here before GetNumber
                // would be asked to read it as a number.
                var __sytaZaMember2Result = __sytaZaMember2IsNull
                    ? (double?)null
                    : __sytaZaMember2Value.GetNumber();
                __sytaZaMember2Read = __sytaZaMember2Result;
            }
            else
            {
                __sytaZaMember2Read = null;
            }
            // Same optional-number rule as maximumQuantity: missing, undefined or null give null.
            double? __sytaZaMember3Read;
            if (value.TryGetProperty("minimumQuantity"u8, out var __sytaZaMember3Value) && __sytaZaMember3Value.Kind != SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined)
            {
                var __sytaZaMember3Kind = __sytaZaMember3Value.Kind;
                var __sytaZaMember3IsNull = __sytaZaMember3Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined
                    || __sytaZaMember3Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null;
                var __sytaZaMember3Result = __sytaZaMember3IsNull
                    ? (double?)null
                    : __sytaZaMember3Value.GetNumber();
                __sytaZaMember3Read = __sytaZaMember3Result;
            }
            else
            {
                __sytaZaMember3Read = null;
            }
            var __sytaZaMember4Value = value.GetRequiredProperty("name"u8);
            var __sytaZaMember4Read = __sytaZaMember4Value.GetString();
            // priceStep follows the same missing, undefined or null to null rule.
            double? __sytaZaMember5Read;
            if (value.TryGetProperty("priceStep"u8, out var __sytaZaMember5Value) && __sytaZaMember5Value.Kind != SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined)
            {
                var __sytaZaMember5Kind = __sytaZaMember5Value.Kind;
                var __sytaZaMember5IsNull = __sytaZaMember5Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined
                    || __sytaZaMember5Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null;
                var __sytaZaMember5Result = __sytaZaMember5IsNull
                    ? (double?)null
                    : __sytaZaMember5Value.GetNumber();
                __sytaZaMember5Read = __sytaZaMember5Result;
            }
            else
            {
                __sytaZaMember5Read = null;
            }
            // quantityStep follows the same missing, undefined or null to null rule.
            double? __sytaZaMember6Read;
            if (value.TryGetProperty("quantityStep"u8, out var __sytaZaMember6Value) && __sytaZaMember6Value.Kind != SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined)
            {
                var __sytaZaMember6Kind = __sytaZaMember6Value.Kind;
                var __sytaZaMember6IsNull = __sytaZaMember6Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined
                    || __sytaZaMember6Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null;
                var __sytaZaMember6Result = __sytaZaMember6IsNull
                    ? (double?)null
                    : __sytaZaMember6Value.GetNumber();
                __sytaZaMember6Read = __sytaZaMember6Result;
            }
            else
            {
                __sytaZaMember6Read = null;
            }
            var __sytaZaMember7Value = value.GetRequiredProperty("quantityUnit"u8);
            var __sytaZaMember7Read = __sytaZaMember7Value.GetString();
            var __sytaZaMember8Value = value.GetRequiredProperty("quoteCurrency"u8);
            var __sytaZaMember8Read = __sytaZaMember8Value.GetString();
            var __sytaZaMember9Value = value.GetRequiredProperty("supportsPositionClose"u8);
            var __sytaZaMember9Read = __sytaZaMember9Value.GetBoolean();
            var __sytaZaMember10Value = value.GetRequiredProperty("symbol"u8);
            var __sytaZaMember10Read = __sytaZaMember10Value.GetString();
            string? __sytaZaMember11Read;
            // Optional string with the same three-way rule as the numbers, giving a null reason
            // when the property is missing, undefined or null.
            if (value.TryGetProperty("tradingDisabledReason"u8, out var __sytaZaMember11Value) && __sytaZaMember11Value.Kind != SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined)
            {
                var __sytaZaMember11Kind = __sytaZaMember11Value.Kind;
                var __sytaZaMember11IsNull = __sytaZaMember11Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined
                    || __sytaZaMember11Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null;
                var __sytaZaMember11Result = __sytaZaMember11IsNull
                    ? (string?)null
                    : __sytaZaMember11Value.GetString();
                __sytaZaMember11Read = __sytaZaMember11Result;
            }
            else
            {
                // default for string? is null, so this matches the number branches that assign
                // null explicitly.
                __sytaZaMember11Read = default;
            }
            var __sytaZaMember12Value = value.GetRequiredProperty("tradingEnabled"u8);
            var __sytaZaMember12Read = __sytaZaMember12Value.GetBoolean();

            // Named arguments pair each local with its parameter, so the reads above can follow
            // JavaScript name order while the constructor lists Id, Name, Symbol first; when
            // editing, a swap between two locals of the same type would still compile.
            return new global::MITEVEX.TradingView.TradingViewBrokerAccount(
                Id: __sytaZaMember1Read,
                Name: __sytaZaMember4Read,
                Symbol: __sytaZaMember10Read,
                TradingEnabled: __sytaZaMember12Read,
                TradingDisabledReason: __sytaZaMember11Read,
                PriceStep: __sytaZaMember5Read,
                QuantityStep: __sytaZaMember6Read,
                MinimumQuantity: __sytaZaMember3Read,
                MaximumQuantity: __sytaZaMember2Read,
                QuantityUnit: __sytaZaMember7Read,
                BaseCurrency: __sytaZaMember0Read,
                QuoteCurrency: __sytaZaMember8Read,
                SupportsPositionClose: __sytaZaMember9Read);
        }
    }
}

#nullable enable

namespace MITEVEX.TradingView.Interop
{
    /// <summary>
    /// Converts TradingViewBrokerOrder, including the 64-bit UpdateTime, which travels as a
    /// JavaScript number guarded by the safe-integer helpers at the end of this class.
    /// </summary>
    internal static class __SytaZaExternalCodec10
    {
        /// <summary>
        /// Writes an order as a 14-slot object, slots 0 to 13 in alphabetical name order, and
        /// returns its handle; a null order throws ArgumentNullException before anything is begun.
        /// </summary>
        internal static uint __SytaZaWriteBinary(ref SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewBrokerOrder value)
        {
            global::System.ArgumentNullException.ThrowIfNull(value);
            // Must equal the 14 SetObjectProperty calls below, accountName through updateTime.
            const int __SytaZaCapacity = 14;
            var __sytaZaPayload = writer.BeginObject(__SytaZaCapacity);
            var __sytaZaNext = 0;
            var __sytaZaMember0 = value.AccountName;
            var __sytaZaMember0Node = writer.WriteString(__sytaZaMember0);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "accountName"u8, __sytaZaMember0Node);
            var __sytaZaMember1 = value.CanCancel;
            var __sytaZaMember1Node = writer.WriteBoolean(__sytaZaMember1);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "canCancel"u8, __sytaZaMember1Node);
            var __sytaZaMember2 = value.CanModifyPrice;
            var __sytaZaMember2Node = writer.WriteBoolean(__sytaZaMember2);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "canModifyPrice"u8, __sytaZaMember2Node);
            var __sytaZaMember3 = value.Description;
            var __sytaZaMember3Node = writer.WriteString(__sytaZaMember3);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "description"u8, __sytaZaMember3Node);
            // Quantities and the flags are written without a null case; in this writer only
            // limitPrice and stopPrice have one.
            var __sytaZaMember4 = value.FilledQuantity;
            var __sytaZaMember4Node = writer.WriteNumber(__sytaZaMember4);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "filledQuantity"u8, __sytaZaMember4Node);
            var __sytaZaMember5 = value.Id;
            var __sytaZaMember5Node = writer.WriteString(__sytaZaMember5);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "id"u8, __sytaZaMember5Node);
            var __sytaZaMember6 = value.LimitPrice;
            // A null LimitPrice becomes limitPrice: null, which the reader turns back into null.
            var __sytaZaMember6Node = __sytaZaMember6 is null
                    ? writer.WriteNull()
                    : writer.WriteNumber(__sytaZaMember6.GetValueOrDefault());
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "limitPrice"u8, __sytaZaMember6Node);
            var __sytaZaMember7 = value.Quantity;
            var __sytaZaMember7Node = writer.WriteNumber(__sytaZaMember7);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "quantity"u8, __sytaZaMember7Node);
            var __sytaZaMember8 = value.Side;
            var __sytaZaMember8Node = writer.WriteString(__sytaZaMember8);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "side"u8, __sytaZaMember8Node);
            var __sytaZaMember9 = value.Status;
            var __sytaZaMember9Node = writer.WriteString(__sytaZaMember9);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "status"u8, __sytaZaMember9Node);
            var __sytaZaMember10 = value.StopPrice;
            // A null StopPrice becomes stopPrice: null, in the same way as the limit price.
            var __sytaZaMember10Node = __sytaZaMember10 is null
                    ? writer.WriteNull()
                    : writer.WriteNumber(__sytaZaMember10.GetValueOrDefault());
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "stopPrice"u8, __sytaZaMember10Node);
            var __sytaZaMember11 = value.Symbol;
            var __sytaZaMember11Node = writer.WriteString(__sytaZaMember11);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "symbol"u8, __sytaZaMember11Node);
            var __sytaZaMember12 = value.Type;
            var __sytaZaMember12Node = writer.WriteString(__sytaZaMember12);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "type"u8, __sytaZaMember12Node);
            // UpdateTime is range-checked and converted to double before WriteNumber; a value
            // outside ±9007199254740991 throws OverflowException here, after slots 0 to 12 have
            // already been set.
            var __sytaZaMember13 = __SytaZaWriteInt64(value.UpdateTime);
            var __sytaZaMember13Node = writer.WriteNumber(__sytaZaMember13);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "updateTime"u8, __sytaZaMember13Node);
            return __sytaZaPayload;
        }

        /// <summary>
        /// Rebuilds an order: twelve members come from GetRequiredProperty and the two prices from
        /// TryGetProperty. The invoker is accepted but not passed anywhere by this reader.
        /// </summary>
        internal static global::MITEVEX.TradingView.TradingViewBrokerOrder __SytaZaReadBinary(SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            var __sytaZaMember0Value = value.GetRequiredProperty("accountName"u8);
            var __sytaZaMember0Read = __sytaZaMember0Value.GetString();
            var __sytaZaMember1Value = value.GetRequiredProperty("canCancel"u8);
            var __sytaZaMember1Read = __sytaZaMember1Value.GetBoolean();
            var __sytaZaMember2Value = value.GetRequiredProperty("canModifyPrice"u8);
            var __sytaZaMember2Read = __sytaZaMember2Value.GetBoolean();
            var __sytaZaMember3Value = value.GetRequiredProperty("description"u8);
            var __sytaZaMember3Read = __sytaZaMember3Value.GetString();
            var __sytaZaMember4Value = value.GetRequiredProperty("filledQuantity"u8);
            var __sytaZaMember4Read = __sytaZaMember4Value.GetNumber();
            var __sytaZaMember5Value = value.GetRequiredProperty("id"u8);
            var __sytaZaMember5Read = __sytaZaMember5Value.GetString();
            double? __sytaZaMember6Read;
            // Same missing, undefined or null to null rule as the account codec's optional
            // numbers.
            if (value.TryGetProperty("limitPrice"u8, out var __sytaZaMember6Value) && __sytaZaMember6Value.Kind != SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined)
            {
                var __sytaZaMember6Kind = __sytaZaMember6Value.Kind;
                var __sytaZaMember6IsNull = __sytaZaMember6Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined
                    || __sytaZaMember6Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null;
                var __sytaZaMember6Result = __sytaZaMember6IsNull
                    ? (double?)null
                    : __sytaZaMember6Value.GetNumber();
                __sytaZaMember6Read = __sytaZaMember6Result;
            }
            else
            {
                __sytaZaMember6Read = null;
            }
            var __sytaZaMember7Value = value.GetRequiredProperty("quantity"u8);
            var __sytaZaMember7Read = __sytaZaMember7Value.GetNumber();
            var __sytaZaMember8Value = value.GetRequiredProperty("side"u8);
            var __sytaZaMember8Read = __sytaZaMember8Value.GetString();
            var __sytaZaMember9Value = value.GetRequiredProperty("status"u8);
            var __sytaZaMember9Read = __sytaZaMember9Value.GetString();
            double? __sytaZaMember10Read;
            // stopPrice uses the same optional-number rule as limitPrice.
            if (value.TryGetProperty("stopPrice"u8, out var __sytaZaMember10Value) && __sytaZaMember10Value.Kind != SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined)
            {
                var __sytaZaMember10Kind = __sytaZaMember10Value.Kind;
                var __sytaZaMember10IsNull = __sytaZaMember10Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined
                    || __sytaZaMember10Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null;
                var __sytaZaMember10Result = __sytaZaMember10IsNull
                    ? (double?)null
                    : __sytaZaMember10Value.GetNumber();
                __sytaZaMember10Read = __sytaZaMember10Result;
            }
            else
            {
                __sytaZaMember10Read = null;
            }
            var __sytaZaMember11Value = value.GetRequiredProperty("symbol"u8);
            var __sytaZaMember11Read = __sytaZaMember11Value.GetString();
            var __sytaZaMember12Value = value.GetRequiredProperty("type"u8);
            var __sytaZaMember12Read = __sytaZaMember12Value.GetString();
            var __sytaZaMember13Value = value.GetRequiredProperty("updateTime"u8);
            // updateTime is first read as a plain double and is only turned into a long inside the
            // constructor call below.
            var __sytaZaMember13Read = __sytaZaMember13Value.GetNumber();

            // __SytaZaReadInt64 runs while the argument list is evaluated, so a fractional or
            // out-of-range updateTime throws OverflowException and no order is returned; 12345.0
            // becomes 12345L.
            return new global::MITEVEX.TradingView.TradingViewBrokerOrder(
                Id: __sytaZaMember5Read,
                Symbol: __sytaZaMember11Read,
                Type: __sytaZaMember12Read,
                Side: __sytaZaMember8Read,
                Quantity: __sytaZaMember7Read,
                FilledQuantity: __sytaZaMember4Read,
                Status: __sytaZaMember9Read,
                LimitPrice: __sytaZaMember6Read,
                StopPrice: __sytaZaMember10Read,
                UpdateTime: __SytaZaReadInt64(__sytaZaMember13Read),
                CanModifyPrice: __sytaZaMember2Read,
                CanCancel: __sytaZaMember1Read,
                AccountName: __sytaZaMember0Read,
                Description: __sytaZaMember3Read);
        }

        /// <summary>
        /// ±9007199254740991 is 2^53 − 1, the widest range in which every integer has an exact
        /// double. Outside it the implicit long-to-double conversion on return could round, so
        /// 9007199254740993 would become 9007199254740992; such values throw instead of being
        /// written wrong.
        /// </summary>
        private static double __SytaZaWriteInt64(long value)
        {
            // Both bounds are inclusive: -9007199254740991 and 9007199254740991 themselves pass.
            if (value < -9007199254740991L || value > 9007199254740991L)
            {
                throw new global::System.OverflowException("Int64 value is outside the JavaScript safe-integer range [-9007199254740991, 9007199254740991].");
            }

            // Implicit long to double, exact for every value that passed the check.
            return value;
        }

        /// <summary>
        /// Nullable overload: null stays null (default of double?) with no range check, and a
        /// present value goes through the overload above.
        /// </summary>
        private static double? __SytaZaWriteInt64(long? value)
        {
            if (!value.HasValue)
            {
                return default;
            }

            return __SytaZaWriteInt64(value.Value);
        }

        /// <summary>
        /// Inverse of the writer's check for numbers coming from JavaScript: the double must lie in
        /// the same range and have no fractional part.
        /// </summary>
        private static long __SytaZaReadInt64(double value)
        {
            // NaN fails both range comparisons, but NaN != Truncate(NaN) is true, so NaN still
            // throws. Infinities fail a range test. 3.5 throws because Truncate gives 3.0, and
            // -0.0 passes and becomes 0.
            if (value < -9007199254740991.0
                || value > 9007199254740991.0
                || value != global::System.Math.Truncate(value))
            {
                throw new global::System.OverflowException("JavaScript number must be a finite integer in [-9007199254740991, 9007199254740991] to read an Int64 property.");
            }

            // Every value reaching this line is a whole number within range, so the checked cast
            // is exact and cannot overflow.
            return checked((long)value);
        }

        /// <summary>
        /// null maps to null; a present value goes through the checks above.
        /// </summary>
        private static long? __SytaZaReadInt64(double? value)
        {
            if (!value.HasValue)
            {
                return default;
            }

            return __SytaZaReadInt64(value.Value);
        }
    }
}

#nullable enable

namespace MITEVEX.TradingView.Interop
{
    /// <summary>
    /// Converts TradingViewBrokerPosition. It carries its own copy of the Int64 helpers, behaving
    /// like those in __SytaZaExternalCodec10, because those are private to that class.
    /// </summary>
    internal static class __SytaZaExternalCodec11
    {
        /// <summary>
        /// Writes a position as a 10-slot object and returns its handle. No member has a null
        /// branch here, and updateTime, in slot 9, is range-checked before it is written.
        /// </summary>
        internal static uint __SytaZaWriteBinary(ref SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewBrokerPosition value)
        {
            global::System.ArgumentNullException.ThrowIfNull(value);
            // Must equal the ten SetObjectProperty calls below.
            const int __SytaZaCapacity = 10;
            var __sytaZaPayload = writer.BeginObject(__SytaZaCapacity);
            var __sytaZaNext = 0;
            var __sytaZaMember0 = value.AccountName;
            var __sytaZaMember0Node = writer.WriteString(__sytaZaMember0);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "accountName"u8, __sytaZaMember0Node);
            var __sytaZaMember1 = value.AveragePrice;
            var __sytaZaMember1Node = writer.WriteNumber(__sytaZaMember1);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "averagePrice"u8, __sytaZaMember1Node);
            var __sytaZaMember2 = value.CanClose;
            var __sytaZaMember2Node = writer.WriteBoolean(__sytaZaMember2);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "canClose"u8, __sytaZaMember2Node);
            var __sytaZaMember3 = value.Description;
            var __sytaZaMember3Node = writer.WriteString(__sytaZaMember3);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "description"u8, __sytaZaMember3Node);
            var __sytaZaMember4 = value.Id;
            var __sytaZaMember4Node = writer.WriteString(__sytaZaMember4);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "id"u8, __sytaZaMember4Node);
            // ProfitLoss is written as a plain number; a negative value passes through unchanged,
            // since only updateTime is range-checked.
            var __sytaZaMember5 = value.ProfitLoss;
            var __sytaZaMember5Node = writer.WriteNumber(__sytaZaMember5);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "profitLoss"u8, __sytaZaMember5Node);
            var __sytaZaMember6 = value.Quantity;
            var __sytaZaMember6Node = writer.WriteNumber(__sytaZaMember6);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "quantity"u8, __sytaZaMember6Node);
            var __sytaZaMember7 = value.Side;
            var __sytaZaMember7Node = writer.WriteString(__sytaZaMember7);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "side"u8, __sytaZaMember7Node);
            var __sytaZaMember8 = value.Symbol;
            var __sytaZaMember8Node = writer.WriteString(__sytaZaMember8);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "symbol"u8, __sytaZaMember8Node);
            // The conversion runs before WriteNumber, so an out-of-range UpdateTime throws with
            // slots 0 to 8 already attached.
            var __sytaZaMember9 = __SytaZaWriteInt64(value.UpdateTime);
            var __sytaZaMember9Node = writer.WriteNumber(__sytaZaMember9);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "updateTime"u8, __sytaZaMember9Node);
            return __sytaZaPayload;
        }

        /// <summary>
        /// Rebuilds a position. All ten members are fetched with GetRequiredProperty; none has the
        /// missing, undefined or null fallback used by the account and order readers.
        /// </summary>
        internal static global::MITEVEX.TradingView.TradingViewBrokerPosition __SytaZaReadBinary(SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            var __sytaZaMember0Value = value.GetRequiredProperty("accountName"u8);
            var __sytaZaMember0Read = __sytaZaMember0Value.GetString();
            var __sytaZaMember1Value = value.GetRequiredProperty("averagePrice"u8);
            var __sytaZaMember1Read = __sytaZaMember1Value.GetNumber();
            var __sytaZaMember2Value = value.GetRequiredProperty("canClose"u8);
            var __sytaZaMember2Read = __sytaZaMember2Value.GetBoolean();
            var __sytaZaMember3Value = value.GetRequiredProperty("description"u8);
            var __sytaZaMember3Read = __sytaZaMember3Value.GetString();
            var __sytaZaMember4Value = value.GetRequiredProperty("id"u8);
            var __sytaZaMember4Read = __sytaZaMember4Value.GetString();
            var __sytaZaMember5Value = value.GetRequiredProperty("profitLoss"u8);
            var __sytaZaMember5Read = __sytaZaMember5Value.GetNumber();
            var __sytaZaMember6Value = value.GetRequiredProperty("quantity"u8);
            var __sytaZaMember6Read = __sytaZaMember6Value.GetNumber();
            var __sytaZaMember7Value = value.GetRequiredProperty("side"u8);
            var __sytaZaMember7Read = __sytaZaMember7Value.GetString();
            var __sytaZaMember8Value = value.GetRequiredProperty("symbol"u8);
            var __sytaZaMember8Read = __sytaZaMember8Value.GetString();
            var __sytaZaMember9Value = value.GetRequiredProperty("updateTime"u8);
            // Read as a double here, then converted and checked inside the constructor call.
            var __sytaZaMember9Read = __sytaZaMember9Value.GetNumber();

            // UpdateTime is the only argument converted on the way in: 42.0 becomes 42L, while
            // 42.5 or a value beyond ±9007199254740991 throws OverflowException.
            return new global::MITEVEX.TradingView.TradingViewBrokerPosition(
                Id: __sytaZaMember4Read,
                Symbol: __sytaZaMember8Read,
                Side: __sytaZaMember7Read,
                Quantity: __sytaZaMember6Read,
                AveragePrice: __sytaZaMember1Read,
                ProfitLoss: __sytaZaMember5Read,
                UpdateTime: __SytaZaReadInt64(__sytaZaMember9Read),
                CanClose: __sytaZaMember2Read,
                AccountName: __sytaZaMember0Read,
                Description: __sytaZaMember3Read);
        }

        /// <summary>
        /// Same safe-integer rule as __SytaZaExternalCodec10. For example, 9007199254740991 is
        /// written, and 9007199254740992 throws OverflowException before anything is set on the
        /// payload.
        /// </summary>
        private static double __SytaZaWriteInt64(long value)
        {
            // Inclusive bounds, the same as in the order codec.
            if (value < -9007199254740991L || value > 9007199254740991L)
            {
                throw new global::System.OverflowException("Int64 value is outside the JavaScript safe-integer range [-9007199254740991, 9007199254740991].");
            }

            return value;
        }

        /// <summary>
        /// null passes through as null with no check.
        /// </summary>
        private static double? __SytaZaWriteInt64(long? value)
        {
            if (!value.HasValue)
            {
                return default;
            }

            return __SytaZaWriteInt64(value.Value);
        }

        /// <summary>
        /// Same rules as the reader in __SytaZaExternalCodec10: a finite whole number within
        /// ±9007199254740991, otherwise OverflowException.
        /// </summary>
        private static long __SytaZaReadInt64(double value)
        {
            // NaN reaches the throw through the Truncate comparison, since NaN is unequal to
            // itself; infinities fail the range tests.
            if (value < -9007199254740991.0
                || value > 9007199254740991.0
                || value != global::System.Math.Truncate(value))
            {
                throw new global::System.OverflowException("JavaScript number must be a finite integer in [-9007199254740991, 9007199254740991] to read an Int64 property.");
            }

            // Reached only by whole numbers in range, so the cast is exact.
            return checked((long)value);
        }

        private static long? __SytaZaReadInt64(double? value)
        {
            // null in, null out.
            if (!value.HasValue)
            {
                return default;
            }

            return __SytaZaReadInt64(value.Value);
        }
    }
}

#nullable enable

namespace MITEVEX.TradingView.Interop
{
    /// <summary>
    /// Converts TradingViewBrokerState by composing the other three codecs: the account through
    /// __SytaZaExternalCodec9, each order through __SytaZaExternalCodec10 and each position through
    /// __SytaZaExternalCodec11.
    /// </summary>
    internal static class __SytaZaExternalCodec12
    {
        /// <summary>
        /// Writes a 3-slot object: account, orders, positions. The writer goes by ref into each
        /// nested codec, so their nodes are created in the same writer the caller holds, and each
        /// returned handle is attached to this object or to an array.
        /// </summary>
        internal static uint __SytaZaWriteBinary(ref SytaZa.JavaScript.Interop.JavaScriptBinaryWriter writer, global::MITEVEX.TradingView.TradingViewBrokerState value)
        {
            global::System.ArgumentNullException.ThrowIfNull(value);
            const int __SytaZaCapacity = 3;
            var __sytaZaPayload = writer.BeginObject(__SytaZaCapacity);
            var __sytaZaNext = 0;
            var __sytaZaMember0 = value.Account;
            // A null Account becomes account: null; otherwise the nested account object is written
            // first and its handle then attached.
            var __sytaZaMember0Node = __sytaZaMember0 is null
                    ? writer.WriteNull()
                    : __SytaZaExternalCodec9.__SytaZaWriteBinary(ref writer, __sytaZaMember0);
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "account"u8, __sytaZaMember0Node);
            var __sytaZaMember1 = value.Orders;
            // The array is sized from Count before any item is written. Each item is placed with
            // SetArrayItem at its own index, so JavaScript array order matches list order; an
            // empty list gives an empty array and the loop body never runs.
            var __sytaZaMember1Array = writer.BeginArray(__sytaZaMember1.Count);
            for (var __sytaZaMember1Index = 0; __sytaZaMember1Index < __sytaZaMember1.Count; __sytaZaMember1Index++)
            {
                // A null order in the list reaches the order codec's ThrowIfNull and throws
                // ArgumentNullException; an out-of-range UpdateTime throws OverflowException from
                // inside the same call.
                var __sytaZaMember1Item = __SytaZaExternalCodec10.__SytaZaWriteBinary(ref writer, __sytaZaMember1[__sytaZaMember1Index]);
                writer.SetArrayItem(__sytaZaMember1Array, __sytaZaMember1Index, __sytaZaMember1Item);
            }
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "orders"u8, __sytaZaMember1Array);
            var __sytaZaMember2 = value.Positions;
            // Same pattern as orders, with each position written by __SytaZaExternalCodec11.
            var __sytaZaMember2Array = writer.BeginArray(__sytaZaMember2.Count);
            for (var __sytaZaMember2Index = 0; __sytaZaMember2Index < __sytaZaMember2.Count; __sytaZaMember2Index++)
            {
                var __sytaZaMember2Item = __SytaZaExternalCodec11.__SytaZaWriteBinary(ref writer, __sytaZaMember2[__sytaZaMember2Index]);
                writer.SetArrayItem(__sytaZaMember2Array, __sytaZaMember2Index, __sytaZaMember2Item);
            }
            writer.SetObjectProperty(__sytaZaPayload, __sytaZaNext++, "positions"u8, __sytaZaMember2Array);
            return __sytaZaPayload;
        }

        /// <summary>
        /// Rebuilds the state: account is optional, while orders and positions are fetched as
        /// required arrays. The invoker is forwarded unchanged to every nested reader.
        /// </summary>
        internal static global::MITEVEX.TradingView.TradingViewBrokerState __SytaZaReadBinary(SytaZa.JavaScript.Interop.JavaScriptBinaryValue value, SytaZa.JavaScript.Interop.IJavaScriptInvoker invoker)
        {
            global::MITEVEX.TradingView.TradingViewBrokerAccount? __sytaZaMember0Read;
            // A missing, undefined or null account gives a null Account; any other value is
            // decoded as a full account by __SytaZaExternalCodec9.
            if (value.TryGetProperty("account"u8, out var __sytaZaMember0Value) && __sytaZaMember0Value.Kind != SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined)
            {
                var __sytaZaMember0Kind = __sytaZaMember0Value.Kind;
                var __sytaZaMember0IsNull = __sytaZaMember0Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Undefined
                    || __sytaZaMember0Kind == SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null;
                var __sytaZaMember0Result = __sytaZaMember0IsNull
                    ? (global::MITEVEX.TradingView.TradingViewBrokerAccount?)null
                    : __SytaZaExternalCodec9.__SytaZaReadBinary(__sytaZaMember0Value, invoker);
                __sytaZaMember0Read = __sytaZaMember0Result;
            }
            else
            {
                __sytaZaMember0Read = null;
            }
            var __sytaZaMember1Value = value.GetRequiredProperty("orders"u8);
            // The C# array is sized from the JavaScript array's Count, and items are read by index
            // into matching slots; a 3-element orders array fills slots 0, 1 and 2 from items 0, 1
            // and 2.
            var __sytaZaMember1Read = new global::MITEVEX.TradingView.TradingViewBrokerOrder[__sytaZaMember1Value.Count];
            for (var __sytaZaMember1Index = 0; __sytaZaMember1Index < __sytaZaMember1Read.Length; __sytaZaMember1Index++)
            {
                // An order whose updateTime is not a whole number within ±9007199254740991 throws
                // OverflowException from __SytaZaReadInt64, which ends the whole state read.
                var __sytaZaMember1Item = __SytaZaExternalCodec10.__SytaZaReadBinary(__sytaZaMember1Value.GetArrayItem(__sytaZaMember1Index), invoker);
                __sytaZaMember1Read[__sytaZaMember1Index] = __sytaZaMember1Item;
            }
            var __sytaZaMember2Value = value.GetRequiredProperty("positions"u8);
            // Positions are sized and filled the same way as orders.
            var __sytaZaMember2Read = new global::MITEVEX.TradingView.TradingViewBrokerPosition[__sytaZaMember2Value.Count];
            for (var __sytaZaMember2Index = 0; __sytaZaMember2Index < __sytaZaMember2Read.Length; __sytaZaMember2Index++)
            {
                // A bad position updateTime also throws OverflowException and ends the read, so no
                // partial state is returned.
                var __sytaZaMember2Item = __SytaZaExternalCodec11.__SytaZaReadBinary(__sytaZaMember2Value.GetArrayItem(__sytaZaMember2Index), invoker);
                __sytaZaMember2Read[__sytaZaMember2Index] = __sytaZaMember2Item;
            }

            // Orders and Positions receive the plain arrays built above, and Account may be null.
            return new global::MITEVEX.TradingView.TradingViewBrokerState(
                Account: __sytaZaMember0Read,
                Orders: __sytaZaMember1Read,
                Positions: __sytaZaMember2Read);
        }
    }
}
