using System;
using System.Globalization;

namespace Bririno.Ascent
{
    public static class SteamRelayEndpoint
    {
        public const string Prefix = "steam://";

        public static string Format(ulong steamId, ushort virtualPort = 0)
        {
            // Out-of-range input returns an empty string instead of throwing. For example,
            // Format(5, 1000) yields "".
            if (steamId == 0UL || virtualPort > 999) return string.Empty;
            return Prefix
                + steamId.ToString(CultureInfo.InvariantCulture)
                + "/"
                + virtualPort.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParse(
            string endpoint, out ulong steamId, out ushort virtualPort)
        {
            steamId = 0UL;
            virtualPort = 0;
            if (string.IsNullOrWhiteSpace(endpoint)
                || !endpoint.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            string remainder = endpoint.Substring(Prefix.Length);
            int separator = remainder.IndexOf('/');
            if (separator <= 0 || separator != remainder.LastIndexOf('/')
                || separator >= remainder.Length - 1)
                return false;

            // NumberStyles.None rejects signs, spaces and separators, so "+12" fails.
            if (!ulong.TryParse(
                remainder.Substring(0, separator),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out steamId)
                || steamId == 0UL)
                return false;
            if (!ushort.TryParse(
                remainder.Substring(separator + 1),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out virtualPort)
                || virtualPort > 999)
            {
                // Both out values are reset, so every false return leaves them at 0.
                steamId = 0UL;
                virtualPort = 0;
                return false;
            }

            return true;
        }
    }
}
