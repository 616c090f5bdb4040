/*
 * Packs a path and a data value into one callback string of the form path|data and parses such
 * strings back, so ToString produces exactly what the one-argument constructor reads.
 */
using Telegram.BotAPI;
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot
{
    public class CallbackQueryCallbackData
    {
        public CallbackQueryCallbackData(string data)
        {
            var dataSplit = data.Split('|');

            // Exactly one '|' must be present: "a|b|c" splits into three parts and "ab" into one,
            // and both throw.
            if (dataSplit.Length != 2)
                throw new ArgumentException("Must pass in data as <type>|<data> or use another constructor");

            this.Path = dataSplit[0];
            this.Data = dataSplit[1];
        }

        public CallbackQueryCallbackData(string path, string data)
        {
            this.Path = path;
            this.Data = data;
        }

        public string Path { get; init; }
        public string Data { get; init; }

        public override string ToString() => $"{this.Path}|{this.Data}";
    }
}
