/*
 * Writes LupusSettings as a fixed subset of its members, with fixed property names, and does not
 * support reading JSON back. SCI_MaxDistance is written only when SCI_Contraints is true.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lupus_Output;

namespace TEMImager.Views
{
    public sealed class LupusSettingsSlimConverter : JsonConverter<LupusSettings>
    {
        /// <summary>
        /// Any attempt to deserialize LupusSettings through options that register this converter
        /// throws NotSupportedException.
        /// </summary>
        public override LupusSettings? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotSupportedException("Deserialization not required for input JSON.");
        }

        public override void Write(Utf8JsonWriter writer, LupusSettings value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            // Property names are written exactly as given here, whatever naming policy the
            // serializer options set, so the output keys keep these spellings.
            writer.WriteBoolean("SCI_Contraints", value.SCI_Contraints);
            writer.WriteNumber("N_Threads", value.N_Threads);
            writer.WriteBoolean("LC_AutoScale", value.LC_AutoScale);
            writer.WriteNumber("LC_AutoScalePower", value.LC_AutoScalePower);
            writer.WriteBoolean("LC_ElevationRef", value.LC_ElevationRef);
            writer.WriteNumber("LC_RefDistance", value.LC_RefDistance);
            writer.WriteNumber("NormType_VerticalCon", value.NormType_VerticalCon);
            writer.WriteNumber("NormType_LateralCon", value.NormType_LateralCon);
            writer.WriteNumber("DOIdepthMax", value.DOIdepthMax);
            // When SCI constraints are off, the key is left out entirely rather than written with
            // a value.
            if (value.SCI_Contraints)
            {
                writer.WriteNumber("SCI_MaxDistance", value.SCI_MaxDistance);
            }

            writer.WriteEndObject();
        }
    }
}
