/*
 * Builds plain and Telegram-escaped display strings for instruments and exchange titles; the
 * Markdown variants wrap the plain builders or their parts in TelegramHelper.EscapeDynamicText.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot;

public static class TelegramInstrumentFormatter
{
    public static string Format(IRequiredInstrumentPropertiesForSymbolDisplay instrument)
    {
        var text = $"{instrument.GetSymbolMainText()} {instrument.GetSymbolSubText()}";

        // A whitespace-only settlement currency is skipped; for example, main BTC, sub PERP and
        // settlement USDT give BTC PERP (USDT).
        if (!string.IsNullOrWhiteSpace(instrument.SettlementCurrency))
        {
            return $"{text} ({instrument.SettlementCurrency})";
        }

        return text;
    }

    public static string FormatTitle(string symbolDisplay, ExchangeName exchangeName)
    {
        return $"{symbolDisplay} · {exchangeName}";
    }

    public static string FormatMarkdown(IRequiredInstrumentPropertiesForSymbolDisplay instrument)
    {
        return TelegramHelper.EscapeDynamicText(Format(instrument));
    }

    public static string FormatTitleMarkdown(string symbolDisplay, ExchangeName exchangeName)
    {
        // Escapes each part separately, leaving the literal middle-dot separator unescaped.
        return $"{TelegramHelper.EscapeDynamicText(symbolDisplay)} · {TelegramHelper.EscapeDynamicText(exchangeName.ToString())}";
    }
}
