using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace STBReaderNET.Protocol;

/// <summary>
/// Reads the protocol text of an STB header. Each line holds a name and its values, e.g.
/// <c>HM_PeriodTime 1000</c> or <c>RxCoil_XYZPos = -13.0 0 2.0</c>; values are separated by
/// spaces, tabs, commas or semicolons. A name is stored in the section that declares it. Blank
/// lines and lines starting with '#', '%' or '[' are skipped; lines that are not understood are
/// noted in the message collection and skipped.
/// </summary>
public class ProtocolReader
{
    private static readonly char[] ValueSeparators = [' ', '\t', ',', ';'];

    private readonly int _majorVersion;
    private readonly int _minorVersion;
    private readonly ProtocolMessageCollection _messages;

    public ProtocolMeta Meta { get; } = new();
    public ProtocolTiming Timing { get; } = new();
    public ProtocolAux Aux { get; } = new();
    public ProtocolGate Gate { get; } = new();
    public ProtocolProcessing Processing { get; } = new();
    public ProtocolTapering Tapering { get; } = new();

    /// <summary>The three sections below stay null when the protocol names none of their values.</summary>
    public ProtocolRxTxSpecs? RxTxSpecs { get; private set; }
    public ProtocolProcessedGateTimes? ProcessedGateTimes { get; private set; }
    public ProtocolInstrumentInfo? InstrumentInfo { get; private set; }

    public ProtocolReader(int majorVersion, int minorVersion, ProtocolMessageCollection messages)
    {
        _majorVersion = majorVersion;
        _minorVersion = minorVersion;
        _messages = messages;
    }

    public void Loads(string protocol)
    {
        var lines = (protocol ?? string.Empty).Split(["\r\n", "\n"], StringSplitOptions.None);
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line[0] is '#' or '%' or '[')
                continue;

            int end = line.IndexOfAny([' ', '\t', '=', ':']);
            var name = end < 0 ? line : line[..end];
            var text = end < 0 ? string.Empty : line[end..].TrimStart(' ', '\t', '=', ':').Trim();

            if (!TryStore(name, text))
                _messages.Add($"Protocol {_majorVersion}.{_minorVersion} line {i + 1}: '{line}' was not read");
        }
    }

    private bool TryStore(string name, string text)
    {
        foreach (var section in new object[] { Meta, Timing, Aux, Gate, Processing, Tapering,
                     RxTxSpecs ?? new ProtocolRxTxSpecs(),
                     ProcessedGateTimes ?? new ProtocolProcessedGateTimes(),
                     InstrumentInfo ?? new ProtocolInstrumentInfo() })
        {
            var field = section.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field is null)
                continue;

            if (!TryParse(field.FieldType, text, out var value))
                return false;

            field.SetValue(section, value);
            switch (section)
            {
                case ProtocolRxTxSpecs specs: RxTxSpecs = specs; break;
                case ProtocolProcessedGateTimes gates: ProcessedGateTimes = gates; break;
                case ProtocolInstrumentInfo info: InstrumentInfo = info; break;
            }
            return true;
        }
        return false;
    }

    private static bool TryParse(Type type, string text, out object? value)
    {
        value = null;
        if (type == typeof(string))
        {
            value = text;
            return true;
        }

        var parts = text.Split(ValueSeparators, StringSplitOptions.RemoveEmptyEntries);
        var numbers = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        if (type == typeof(double[]))
            value = numbers;
        else if (type == typeof(ProtocolVector))
            value = new ProtocolVector(numbers);
        else if (numbers.Length != 1)
            return false;
        else if (type == typeof(double))
            value = numbers[0];
        else if (type == typeof(int))
            value = (int)numbers[0];
        else
            return false;
        return true;
    }
}
