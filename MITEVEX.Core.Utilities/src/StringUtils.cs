using System.Reflection;
using System.Text;

namespace MITEVEX.Core.Utilities
{
    public static class StringUtils
    {
        /// <summary>
        /// "OpenLong" gives "Open Long"; runs of capitals stay together ("BTCUsd" gives "BTC Usd").
        /// </summary>
        public static string SeparateStringOnCapitalLetters(this string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";

            var sb = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (i > 0 && char.IsUpper(c)
                    && (char.IsLower(text[i - 1]) || (i + 1 < text.Length && char.IsLower(text[i + 1]) && char.IsUpper(text[i - 1]))))
                {
                    sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string SeparateOnCapitalLetters(this string text) => SeparateStringOnCapitalLetters(text);

        public static string SeparateOnCapitalLetters(this Enum value) => SeparateStringOnCapitalLetters(value.GetPrimaryName());

        /// <summary>
        /// The first-declared name of an enum value. Enums that give one value several names
        /// (other parts of the program spell the same value differently) may ToString to any of
        /// them; this always gives the first. Values with no name give their number.
        /// </summary>
        public static string GetPrimaryName(this Enum value)
        {
            foreach (var field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (Equals(field.GetValue(null), value))
                    return field.Name;
            }
            return value.ToString();
        }
    }
}
