namespace MITEVEX.Engine.TelegramBot;

/// <summary>
/// How TelegramUtils.FormatValue writes a number.
/// </summary>
public enum TelegramFormatting
{
    None,
    Magnitude,
    TwoDecimals,
    Abbreviated,
    RemoveTrailingZeros
}
