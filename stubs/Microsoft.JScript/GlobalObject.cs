// Stand-in for Microsoft.JScript (the JScript .NET runtime, which Mono does not ship): only the
// global escape and unescape functions that Distropine calls, with JavaScript's rules.
using System.Globalization;
using System.Text;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        private const string Unescaped = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789@*_+-./";

        /// <summary>
        /// Letters, digits and @*_+-./ stay; other characters become %XX, or %uXXXX above 255.
        /// </summary>
        public static string escape(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                if (Unescaped.IndexOf(ch) >= 0) sb.Append(ch);
                else if (ch < 256) sb.AppendFormat("%{0:X2}", (int)ch);
                else sb.AppendFormat("%u{0:X4}", (int)ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns %uXXXX and %XX back into characters; a % not followed by hex digits stays.
        /// </summary>
        public static string unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int code;
                if (s[i] == '%' && i + 6 <= s.Length && s[i + 1] == 'u' && int.TryParse(s.Substring(i + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                {
                    sb.Append((char)code);
                    i += 5;
                }
                else if (s[i] == '%' && i + 3 <= s.Length && int.TryParse(s.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                {
                    sb.Append((char)code);
                    i += 2;
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
