/*
 * Exposes shared converter instances for markup; because of this class's name, code here writes
 * System.Convert in full.
 */
using System;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace VirtualGrid.Avalonia.Converters;

public static class Convert
{
    public static IconNameConverter IconName { get; } = new();
    public static OptionTypeConverter OptionType { get; } = new();
    public static EnumerableJoinConverter EnumerableJoin { get; } = new();
}
