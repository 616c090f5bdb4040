/*
 * Holds a set of string settings that are loaded once from an embedded resource and cached in a
 * static field. The resource bytes are read as big-endian UTF-16 text, each character is shifted
 * back by 42 code points, and the result is deserialized as JSON. Content runs the reverse steps:
 * it serializes, shifts by +42 and encodes, so its output has the shape GetData reads. Decoding
 * failures are swallowed and produce an instance whose properties are unset.
 */
#nullable enable

using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Properties;

namespace MITEVEX.Engine.Settings
{
    public sealed class ComSettings
    {
        /// <summary>
        /// Cache behind Data, filled on the first read of Data and returned on later reads.
        /// </summary>
        private static ComSettings _data;
        
        [JsonPropertyName("SendGrid_Key")]
        public string SendGrid_Key { internal get; set; }

        [JsonPropertyName("SendGrid_Email")]
        public string SendGrid_Email { internal get; set; }
        
        [JsonPropertyName("SendGrid_Name")]
        public string SendGrid_Name { internal get; set; }
        
        [JsonPropertyName("IpInfoToken")]
        public string IpInfoToken { internal get; set; }
        
        [JsonPropertyName("TheGroup")]
        public string TheGroup { get; set; }
        [JsonPropertyName("TheMan")]
        public string TheMan { get; set; }
        [JsonPropertyName("TheLegend")]
        public string TheLegend { get; set; }
        
        [JsonPropertyName("VKS")]
        public string VKS { internal get; set; }
        
        [JsonPropertyName("FAT")]
        public string FAT { internal get; set; }

        [JsonPropertyName("CoinGeckoId")] public string CoinGeckoId { internal get; set; }
        
        [JsonPropertyName("Key")]
        public string Key { internal get; set; }
                
        [JsonPropertyName("Blockonomics_Key")]
        public string Blockonomics_Key { internal get; set; }
        [JsonPropertyName("Data")]
        public static ComSettings Data
        {
            get
            {
                if (_data == null)
                {
                    // GetData takes the caller's member name, so this call passes "Data" and the
                    // resource looked up is the one named Data.
                    _data = GetData();
                }
                return _data;
            }
        }
        
        private static ComSettings GetData([CallerMemberName] string name = "")
        {
            var value = Resources.ResourceManager.GetObject(name);
            var settings = new ComSettings();
            // Anything other than a byte array, including a missing resource, skips decoding and
            // returns the empty instance created above.
            if (value is byte[] bytes)
            {
                try
                {
                    // The bytes are decoded as big-endian UTF-16 and shifted by -42, undoing the
                    // +42 shift that Content applies before encoding.
                    settings = SWSerializer.Deserialize<ComSettings>(Caesar(System.Text.Encoding.BigEndianUnicode.GetString(bytes), -42));
                }
                catch (Exception e)
                {
                    // ignored
                }
            }

            return settings;
        }

        /// <summary>
        /// Adds shift to each UTF-16 code unit and wraps by char.MaxValue when the sum leaves the
        /// char range. For example, 'A' (65) with shift 42 becomes 107 ('k'), and 107 with shift
        /// -42 returns to 65.
        /// </summary>
        private static string Caesar(string source, short shift)
        {
            var unicodeMax = Convert.ToInt32(char.MaxValue);
            var unicodeMin = Convert.ToInt32(char.MinValue);

            var chars = source.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                var number = Convert.ToInt32(chars[i]) + shift;

                if (number > unicodeMax)
                {
                    number -= unicodeMax;
                }
                else if (number < unicodeMin)
                {
                    number += unicodeMax;
                }
                chars[i] = Convert.ToChar(number);
            }
            return new string(chars);
        }
        
        /// <summary>
        /// Produces bytes in the form GetData expects: JSON shifted by +42, then encoded as
        /// big-endian UTF-16 at two bytes per character.
        /// </summary>
        public byte[] Content()
        {
            var json = SWSerializer.Serialize(this);
            json = Caesar(json, 42);
            return System.Text.Encoding.BigEndianUnicode.GetBytes(json);
        }
    }
}
