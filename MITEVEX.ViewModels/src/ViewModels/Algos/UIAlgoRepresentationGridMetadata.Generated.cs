/*
 * Provides two kinds of nullable-enum helpers for grid metadata: comparers that order values by
 * the ordinal text of their member names, and aggregators that fold many values into one shared
 * value or null. Each Compare method puts a missing value before any present one. For two present
 * values it defers to a private switch that turns each value into its name, so sorting follows
 * name order rather than the number behind the enum. Each Aggregate method walks its sequence once
 * and returns a value only when every item equals the first. Neither class holds any state, so the
 * helpers can be called in any order.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DynamicData;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Algos
{
    public partial class UIAlgoRepresentationGridMetadata
    {
        private static partial class EnumComparers
        {
            /// <summary>
            /// Maps each named AlgorithmStopReason to a literal of its own name. A value that
            /// matches no arm, such as an integer cast to the enum, falls back to whatever ToString
            /// gives.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgorithmStopReason(MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason value)
            {
                // Arm order has no effect, because each arm yields exactly its member's name;
                // ordering comes from the strings. For example, "ReconFailed" sorts before
                // "ReduceOnlyMultiplePositions" because the third characters are 'c' (99) and 'd'
                // (100).
                return value switch
                {
                    MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason.HaltAndSweepRemaining => "HaltAndSweepRemaining",
                    MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason.Manually => "Manually",
                    MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason.NoPositionForReduceOnly => "NoPositionForReduceOnly",
                    MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason.None => "None",
                    MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason.PCWentToSleep => "PCWentToSleep",
                    MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason.ReconFailed => "ReconFailed",
                    MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason.ReduceOnlyMultiplePositions => "ReduceOnlyMultiplePositions",
                    MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason.ReduceOnlyWithExternalOrders => "ReduceOnlyWithExternalOrders",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// Turns an ExecutionAlgoName into its member name so the comparer below can sort
            /// algorithms alphabetically.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_Algos_Execution_ExecutionAlgoName(MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName value)
            {
                // Because order follows names, "Unknown" lands between "TimeSlice" and
                // "WickCatcher" rather than at either end. "SmartTWAP" comes before "Swarm"
                // because 'm' (109) precedes 'w' (119).
                return value switch
                {
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.TheBusyBastard => "TheBusyBastard",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.Unknown => "Unknown",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.Iceberg => "Iceberg",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.LimitChase => "LimitChase",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.POV => "POV",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.Scale => "Scale",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.SmartTWAP => "SmartTWAP",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.Swarm => "Swarm",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.TimeSlice => "TimeSlice",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.AdaptiveChase => "AdaptiveChase",
                    MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName.WickCatcher => "WickCatcher",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// Gives the text used to order InstrumentKind values; unmatched values fall back to
            /// ToString.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_InstrumentKind(MITEVEX.Models.EngineModels.InstrumentKind value)
            {
                // Sorted by these strings, the order is Future, Margin, None, Option, Perp, Spot,
                // so "None" ends up third instead of first.
                return value switch
                {
                    MITEVEX.Models.EngineModels.InstrumentKind.Future => "Future",
                    MITEVEX.Models.EngineModels.InstrumentKind.Margin => "Margin",
                    MITEVEX.Models.EngineModels.InstrumentKind.None => "None",
                    MITEVEX.Models.EngineModels.InstrumentKind.Option => "Option",
                    MITEVEX.Models.EngineModels.InstrumentKind.Perp => "Perp",
                    MITEVEX.Models.EngineModels.InstrumentKind.Spot => "Spot",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// Turns an OrderSide into the name its comparer sorts on.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_OrderSide(MITEVEX.Models.EngineModels.OrderSide value)
            {
                // The resulting ascending order is Buy, CloseLong, CloseShort, None, OpenLong,
                // OpenShort, Sell. "CloseLong" precedes "CloseShort" because 'L' (76) < 'S' (83),
                // and Buy and Sell end up at opposite ends.
                return value switch
                {
                    MITEVEX.Models.EngineModels.OrderSide.Buy => "Buy",
                    MITEVEX.Models.EngineModels.OrderSide.CloseLong => "CloseLong",
                    MITEVEX.Models.EngineModels.OrderSide.CloseShort => "CloseShort",
                    MITEVEX.Models.EngineModels.OrderSide.None => "None",
                    MITEVEX.Models.EngineModels.OrderSide.OpenLong => "OpenLong",
                    MITEVEX.Models.EngineModels.OrderSide.OpenShort => "OpenShort",
                    MITEVEX.Models.EngineModels.OrderSide.Sell => "Sell",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// Gives the name text for an AlgoButtonText, which the comparer then orders ordinally.
            /// </summary>
            private static string GetEnumText_SW_Utilities_Algos_AlgoButtonText(MITEVEX.Utilities.Algos.AlgoButtonText value)
            {
                // Ordinal order is case-sensitive, so the three Load names sort as LoadAccount,
                // LoadError, Loading: after "Load" they differ by 'A' (65), 'E' (69) and 'i'
                // (105).
                return value switch
                {
                    MITEVEX.Utilities.Algos.AlgoButtonText.Archive => "Archive",
                    MITEVEX.Utilities.Algos.AlgoButtonText.CancelOrders => "CancelOrders",
                    MITEVEX.Utilities.Algos.AlgoButtonText.Delete => "Delete",
                    MITEVEX.Utilities.Algos.AlgoButtonText.LoadAccount => "LoadAccount",
                    MITEVEX.Utilities.Algos.AlgoButtonText.LoadError => "LoadError",
                    MITEVEX.Utilities.Algos.AlgoButtonText.Loading => "Loading",
                    MITEVEX.Utilities.Algos.AlgoButtonText.None => "None",
                    MITEVEX.Utilities.Algos.AlgoButtonText.SendLogs => "SendLogs",
                    MITEVEX.Utilities.Algos.AlgoButtonText.Start => "Start",
                    MITEVEX.Utilities.Algos.AlgoButtonText.Stop => "Stop",
                    MITEVEX.Utilities.Algos.AlgoButtonText.Unknown => "Unknown",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// Turns an ExchangeName into its member name, including the reserved members, which
            /// get their literal names like any other.
            /// </summary>
            private static string GetEnumText_SW_WebService_Models_ExchangeName(MITEVEX.WebService.Models.ExchangeName value)
            {
                // Ordinal text gives some non-alphabetical results. "dYdX" starts with 'd' (100),
                // which is above every uppercase letter, so it sorts after "Zerion". "BitMEX"
                // precedes "Bitfinex" because 'M' (77) < 'f' (102). "FTX" precedes "FTXUS" because
                // a shorter prefix sorts first, and both precede "FXCM".
                return value switch
                {
                    MITEVEX.WebService.Models.ExchangeName.All => "All",
                    MITEVEX.WebService.Models.ExchangeName.AltCoinTrader => "AltCoinTrader",
                    MITEVEX.WebService.Models.ExchangeName.Backtesting => "Backtesting",
                    MITEVEX.WebService.Models.ExchangeName.Binance => "Binance",
                    MITEVEX.WebService.Models.ExchangeName.BitMEX => "BitMEX",
                    MITEVEX.WebService.Models.ExchangeName.Bitfinex => "Bitfinex",
                    MITEVEX.WebService.Models.ExchangeName.Bitget => "Bitget",
                    MITEVEX.WebService.Models.ExchangeName.Bybit => "Bybit",
                    MITEVEX.WebService.Models.ExchangeName.CoinGecko => "CoinGecko",
                    MITEVEX.WebService.Models.ExchangeName.Coinbase => "Coinbase",
                    MITEVEX.WebService.Models.ExchangeName.CustomBalance => "CustomBalance",
                    MITEVEX.WebService.Models.ExchangeName.Deribit => "Deribit",
                    MITEVEX.WebService.Models.ExchangeName.Etherscan => "Etherscan",
                    MITEVEX.WebService.Models.ExchangeName.FTX => "FTX",
                    MITEVEX.WebService.Models.ExchangeName.FTXUS => "FTXUS",
                    MITEVEX.WebService.Models.ExchangeName.FXCM => "FXCM",
                    MITEVEX.WebService.Models.ExchangeName.GateIO => "GateIO",
                    MITEVEX.WebService.Models.ExchangeName.HTX => "HTX",
                    MITEVEX.WebService.Models.ExchangeName.Hyperliquid => "Hyperliquid",
                    MITEVEX.WebService.Models.ExchangeName.KrakenFutures => "KrakenFutures",
                    MITEVEX.WebService.Models.ExchangeName.KrakenSpot => "KrakenSpot",
                    MITEVEX.WebService.Models.ExchangeName.Lighter => "Lighter",
                    MITEVEX.WebService.Models.ExchangeName.Luno => "Luno",
                    MITEVEX.WebService.Models.ExchangeName.None => "None",
                    MITEVEX.WebService.Models.ExchangeName.OKX => "OKX",
                    MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse => "Reserved1DontUse",
                    MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse => "Reserved2DontUse",
                    MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse => "Reserved3DontUse",
                    MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse => "Reserved4DontUse",
                    MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse => "Reserved5DontUse",
                    MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse => "Reserved6DontUse",
                    MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse => "Reserved7DontUse",
                    MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse => "Reserved8DontUse",
                    MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse => "Reserved9DontUse",
                    MITEVEX.WebService.Models.ExchangeName.SimExchange => "SimExchange",
                    MITEVEX.WebService.Models.ExchangeName.Trezor => "Trezor",
                    MITEVEX.WebService.Models.ExchangeName.UPbit => "UPbit",
                    MITEVEX.WebService.Models.ExchangeName.VALR => "VALR",
                    MITEVEX.WebService.Models.ExchangeName.Zerion => "Zerion",
                    MITEVEX.WebService.Models.ExchangeName.dYdX => "dYdX",
                    _ => value.ToString() ?? string.Empty,
                };
            }

            /// <summary>
            /// Orders two nullable AlgorithmState values, using the AlgorithmState name helper for
            /// present values. The result suits ascending sorts in which missing values come first.
            /// </summary>
            public static int Compare_SW_Models_EngineModels_Algos_Execution_AlgorithmState_(global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState> left, global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState> right)
            {
                // When left has no value, the outcome depends only on whether right has one.
                if (!left.HasValue)
                {
                    // Boxing a Nullable that has no value yields a null reference, so
                    // ReferenceEquals is true exactly when right is also empty. Two empty values
                    // therefore compare as 0, and an empty left against any member gives -1.
                    return ReferenceEquals(right, null) ? 0 : -1;
                }

                // This is reached only when left has a value, so an empty right makes left the
                // larger. That mirrors the branch above and keeps the comparison antisymmetric.
                if (!right.HasValue)
                {
                    return 1;
                }

                // CompareOrdinal compares UTF-16 code units and returns their difference, not just
                // -1 or 1, so callers must test only the sign of the result.
                return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgorithmState(left.Value), GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgorithmState(right.Value));
            }

            /// <summary>
            /// Uses the same empty-first rule as the AlgorithmState comparer. For example, "None"
            /// against "PCWentToSleep" gives a negative result because 'N' (78) precedes 'P' (80).
            /// </summary>
            public static int Compare_SW_Models_EngineModels_Algos_Execution_AlgorithmStopReason_(global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason> left, global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason> right)
            {
                if (!left.HasValue)
                {
                    // Two empty stop reasons compare equal; an empty left against a present right
                    // is smaller.
                    return ReferenceEquals(right, null) ? 0 : -1;
                }

                if (!right.HasValue)
                {
                    return 1;
                }

                return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgorithmStopReason(left.Value), GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgorithmStopReason(right.Value));
            }

            /// <summary>
            /// Uses the same pattern for algorithm names. Two present values such as Iceberg and
            /// POV compare as negative because 'I' (73) &lt; 'P' (80).
            /// </summary>
            public static int Compare_SW_Models_EngineModels_Algos_Execution_ExecutionAlgoName_(global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName> left, global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName> right)
            {
                if (!left.HasValue)
                {
                    // Same boxing rule as above: an empty right boxes to null, giving 0.
                    return ReferenceEquals(right, null) ? 0 : -1;
                }

                if (!right.HasValue)
                {
                    return 1;
                }

                return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Algos_Execution_ExecutionAlgoName(left.Value), GetEnumText_SW_Models_EngineModels_Algos_Execution_ExecutionAlgoName(right.Value));
            }

            /// <summary>
            /// Orders nullable InstrumentKind values by name, with empty values first. Spot against
            /// Perp returns a positive value because 'S' (83) &gt; 'P' (80).
            /// </summary>
            public static int Compare_SW_Models_EngineModels_InstrumentKind_(global::System.Nullable<MITEVEX.Models.EngineModels.InstrumentKind> left, global::System.Nullable<MITEVEX.Models.EngineModels.InstrumentKind> right)
            {
                if (!left.HasValue)
                {
                    // An empty left is equal to an empty right and smaller than any kind.
                    return ReferenceEquals(right, null) ? 0 : -1;
                }

                if (!right.HasValue)
                {
                    return 1;
                }

                return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_InstrumentKind(left.Value), GetEnumText_SW_Models_EngineModels_InstrumentKind(right.Value));
            }

            /// <summary>
            /// Orders nullable OrderSide values. Buy against Sell is negative because 'B' (66) &lt;
            /// 'S' (83), even though the two are opposites.
            /// </summary>
            public static int Compare_SW_Models_EngineModels_OrderSide_(global::System.Nullable<MITEVEX.Models.EngineModels.OrderSide> left, global::System.Nullable<MITEVEX.Models.EngineModels.OrderSide> right)
            {
                if (!left.HasValue)
                {
                    return ReferenceEquals(right, null) ? 0 : -1;
                }

                if (!right.HasValue)
                {
                    // A present left always beats an empty right, so empty sides stay grouped at
                    // the start.
                    return 1;
                }

                return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_OrderSide(left.Value), GetEnumText_SW_Models_EngineModels_OrderSide(right.Value));
            }

            /// <summary>
            /// Orders nullable AlgoButtonText values by name, so for example Start sorts before
            /// Stop ('a' 97 &lt; 'o' 111 at the third character).
            /// </summary>
            public static int Compare_SW_Utilities_Algos_AlgoButtonText_(global::System.Nullable<MITEVEX.Utilities.Algos.AlgoButtonText> left, global::System.Nullable<MITEVEX.Utilities.Algos.AlgoButtonText> right)
            {
                if (!left.HasValue)
                {
                    return ReferenceEquals(right, null) ? 0 : -1;
                }

                if (!right.HasValue)
                {
                    return 1;
                }

                return string.CompareOrdinal(GetEnumText_SW_Utilities_Algos_AlgoButtonText(left.Value), GetEnumText_SW_Utilities_Algos_AlgoButtonText(right.Value));
            }

            /// <summary>
            /// Orders nullable ExchangeName values by ordinal name, which puts lowercase-initial
            /// names after all uppercase-initial ones.
            /// </summary>
            public static int Compare_SW_WebService_Models_ExchangeName_(global::System.Nullable<MITEVEX.WebService.Models.ExchangeName> left, global::System.Nullable<MITEVEX.WebService.Models.ExchangeName> right)
            {
                if (!left.HasValue)
                {
                    return ReferenceEquals(right, null) ? 0 : -1;
                }

                if (!right.HasValue)
                {
                    // An empty right is smaller than any present exchange name.
                    return 1;
                }

                return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
            }
        }

        /// <summary>
        /// Reduces a column of values from several rows to one value. It returns the shared value
        /// when every item agrees and null otherwise.
        /// </summary>
        private static class EnumAggregators
        {
            /// <summary>
            /// Returns the AlgorithmState shared by every item, or null if the items differ or the
            /// sequence is empty.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState> Aggregate_SW_Models_EngineModels_Algos_Execution_AlgorithmState_(global::System.Collections.Generic.IEnumerable<global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState>> values)
            {
                // The using declaration disposes the enumerator on every exit path, including the
                // early return on a mismatch.
                using var e = values.GetEnumerator();
                // An empty sequence returns default, which for a Nullable is null. That is the
                // same result as a mismatch, so a caller cannot tell an empty input from a mixed
                // one by the result alone.
                if (!e.MoveNext()) return default;

                // The first item becomes the reference that every later item must match; it may
                // itself be null.
                var first = e.Current;
                while (e.MoveNext())
                {
                    // The default equality comparer for a Nullable treats two empty values as
                    // equal and an empty value against a present one as unequal. So [null, null]
                    // returns null through the final return, and [Running, null] returns null
                    // here.
                    if (!global::System.Collections.Generic.EqualityComparer<global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState>>.Default.Equals(first, e.Current))
                    {
                        // Stops at the first difference and leaves later items unread. For
                        // example, [A, B, A] returns null after reading two items.
                        return null;
                    }
                }

                // Reached only when every item equalled the first, so a single-item sequence
                // returns that item unchanged.
                return first;
            }

            /// <summary>
            /// Applies the same all-equal rule to stop reasons: [Manually, Manually] gives
            /// Manually, and [Manually, ReconFailed] gives null.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason> Aggregate_SW_Models_EngineModels_Algos_Execution_AlgorithmStopReason_(global::System.Collections.Generic.IEnumerable<global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason>> values)
            {
                using var e = values.GetEnumerator();
                if (!e.MoveNext()) return default;

                var first = e.Current;
                while (e.MoveNext())
                {
                    if (!global::System.Collections.Generic.EqualityComparer<global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmStopReason>>.Default.Equals(first, e.Current))
                    {
                        return null;
                    }
                }

                return first;
            }

            /// <summary>
            /// Folds algorithm names: a selection of rows that all use Iceberg yields Iceberg, and
            /// a mixed selection yields null.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName> Aggregate_SW_Models_EngineModels_Algos_Execution_ExecutionAlgoName_(global::System.Collections.Generic.IEnumerable<global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName>> values)
            {
                using var e = values.GetEnumerator();
                if (!e.MoveNext()) return default;

                var first = e.Current;
                while (e.MoveNext())
                {
                    if (!global::System.Collections.Generic.EqualityComparer<global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName>>.Default.Equals(first, e.Current))
                    {
                        // One differing algorithm name is enough to give up and return null.
                        return null;
                    }
                }

                return first;
            }

            /// <summary>
            /// Folds InstrumentKind values with the same rule: [Perp, Perp, Perp] returns Perp
            /// after reading all three.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Models.EngineModels.InstrumentKind> Aggregate_SW_Models_EngineModels_InstrumentKind_(global::System.Collections.Generic.IEnumerable<global::System.Nullable<MITEVEX.Models.EngineModels.InstrumentKind>> values)
            {
                using var e = values.GetEnumerator();
                if (!e.MoveNext()) return default;

                var first = e.Current;
                while (e.MoveNext())
                {
                    if (!global::System.Collections.Generic.EqualityComparer<global::System.Nullable<MITEVEX.Models.EngineModels.InstrumentKind>>.Default.Equals(first, e.Current))
                    {
                        return null;
                    }
                }

                return first;
            }

            /// <summary>
            /// Folds order sides. [Buy, Sell] returns null even though both are valid sides,
            /// because only exact equality counts.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Models.EngineModels.OrderSide> Aggregate_SW_Models_EngineModels_OrderSide_(global::System.Collections.Generic.IEnumerable<global::System.Nullable<MITEVEX.Models.EngineModels.OrderSide>> values)
            {
                using var e = values.GetEnumerator();
                if (!e.MoveNext()) return default;

                var first = e.Current;
                while (e.MoveNext())
                {
                    if (!global::System.Collections.Generic.EqualityComparer<global::System.Nullable<MITEVEX.Models.EngineModels.OrderSide>>.Default.Equals(first, e.Current))
                    {
                        return null;
                    }
                }

                return first;
            }

            /// <summary>
            /// Folds button text values. A caller receiving null cannot tell whether the rows
            /// disagreed or there were no rows at all.
            /// </summary>
            public static global::System.Nullable<MITEVEX.Utilities.Algos.AlgoButtonText> Aggregate_SW_Utilities_Algos_AlgoButtonText_(global::System.Collections.Generic.IEnumerable<global::System.Nullable<MITEVEX.Utilities.Algos.AlgoButtonText>> values)
            {
                using var e = values.GetEnumerator();
                if (!e.MoveNext()) return default;

                var first = e.Current;
                while (e.MoveNext())
                {
                    if (!global::System.Collections.Generic.EqualityComparer<global::System.Nullable<MITEVEX.Utilities.Algos.AlgoButtonText>>.Default.Equals(first, e.Current))
                    {
                        return null;
                    }
                }

                return first;
            }

            /// <summary>
            /// Folds exchange names. [Binance, Binance] returns Binance, and any other exchange or
            /// an empty value among them returns null.
            /// </summary>
            public static global::System.Nullable<MITEVEX.WebService.Models.ExchangeName> Aggregate_SW_WebService_Models_ExchangeName_(global::System.Collections.Generic.IEnumerable<global::System.Nullable<MITEVEX.WebService.Models.ExchangeName>> values)
            {
                using var e = values.GetEnumerator();
                if (!e.MoveNext()) return default;

                var first = e.Current;
                while (e.MoveNext())
                {
                    if (!global::System.Collections.Generic.EqualityComparer<global::System.Nullable<MITEVEX.WebService.Models.ExchangeName>>.Default.Equals(first, e.Current))
                    {
                        return null;
                    }
                }

                // Returns the exchange every item shared.
                return first;
            }
        }
    }
}
