// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System;
using System.Globalization;

namespace PriraTor.Connectors.Sdk.Common
{
    public static class StringExtensions
    {
        /// <summary>Returns the string, or "" for null.</summary>
        public static string NonNull(this string value) => value ?? "";
    }

    /// <summary>Converts the text of upload fields to typed values.</summary>
    public static class StringConverter
    {
        /// <summary>true/false, yes/no, y/n, 1/0, on/off (trimmed, any case); anything else throws FormatException.</summary>
        public static bool ConvertToBoolean(string value)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "y": case "1": case "on":
                    return true;
                case "false": case "no": case "n": case "0": case "off":
                    return false;
                default:
                    throw new FormatException($"'{value}' is not a boolean value");
            }
        }

        /// <summary>Parses with the invariant culture first, then the current culture.</summary>
        public static DateTime ConvertToDate(string value)
        {
            var text = (value ?? "").Trim();
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
                DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                return date;
            throw new FormatException($"'{value}' is not a date");
        }

        /// <summary>Parses an integer (invariant culture); thousands separators are allowed.</summary>
        public static int ConvertToInteger(string value)
        {
            if (int.TryParse((value ?? "").Trim(), NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
                return number;
            throw new FormatException($"'{value}' is not an integer");
        }
    }
}
