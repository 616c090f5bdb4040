/*
 * Reads and writes OxyColor values as JSON objects with A, R, G and B byte properties, so colours
 * survive Newtonsoft.Json round trips.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OxyPlot;


namespace TEMImager
{
    public class OxyColorJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(OxyColor);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                // A JSON null reads as A=0, R=0, G=0, B=0, a fully transparent colour.
                return OxyColor.FromArgb(0, 0, 0, 0);
            }
            else
            {
                JObject item = JObject.Load(reader);
                // Each missing channel defaults to 0; for example {"R":255} reads as red with A=0,
                // so it is fully transparent.
                byte a = item["A"]?.Value<byte>() ?? 0;
                byte r = item["R"]?.Value<byte>() ?? 0;
                byte g = item["G"]?.Value<byte>() ?? 0;
                byte b = item["B"]?.Value<byte>() ?? 0;

                return OxyColor.FromArgb(a, r, g, b);
            }
        }


        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            OxyColor color = (OxyColor)value;
            // Writes the channels in A, R, G, B order under the names ReadJson looks up, so the
            // output reads back as the same colour.
            writer.WriteStartObject();
            writer.WritePropertyName("A");
            writer.WriteValue(color.A);
            writer.WritePropertyName("R");
            writer.WriteValue(color.R);
            writer.WritePropertyName("G");
            writer.WriteValue(color.G);
            writer.WritePropertyName("B");
            writer.WriteValue(color.B);
            writer.WriteEndObject();
        }
    }

}
