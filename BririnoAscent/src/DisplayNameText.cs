/*
 * Makes a name safe for display: characters outside the basic plane are replaced, with only one
 * code point given a mapped character, lone surrogates become the box glyph, and the result is
 * trimmed.
 */
using System.Text;

namespace Bririno.Ascent
{
    public static class DisplayNameText
    {
        public const char Unsupported = '□';

        public static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            StringBuilder result = null;
            for (int index = 0; index < name.Length; index++)
            {
                char value = name[index];
                if (!char.IsSurrogate(value))
                {
                    result?.Append(value);
                    continue;
                }
                // The builder is created only at the first surrogate and seeded with the untouched
                // prefix, so names without surrogates return the original string, trimmed.
                if (result == null) result = new StringBuilder(name, 0, index, name.Length);
                if (char.IsHighSurrogate(value) && index + 1 < name.Length && char.IsLowSurrogate(name[index + 1]))
                {
                    result.Append(Substitute(char.ConvertToUtf32(value, name[index + 1])));
                    index++;
                }
                else result.Append(Unsupported);
            }
            return (result?.ToString() ?? name).Trim();
        }

        static char Substitute(int codepoint) => codepoint == 0x20BB7 ? '吉' : Unsupported;
    }
}
