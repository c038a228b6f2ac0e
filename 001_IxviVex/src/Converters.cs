using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IxviVex
{
    /// <summary>
    /// Text and date conversions for history details: formatted (HTML or RTF) text to plain text,
    /// HTML compared by its text, time zones, initials and Unix time stamps.
    /// </summary>
    public static class Converters
    {
        /// <summary>
        /// RTF and HTML text become plain text; any other text is returned as it is.
        /// </summary>
        public static string ToPlainText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;
            if (text.TrimStart().StartsWith(@"{\rtf"))
                return RTFToPlainText(text);
            if (Regex.IsMatch(text, @"<[a-z!/][^>]*>", RegexOptions.IgnoreCase))
                return HTMLToPlainText(text);
            return text;
        }

        /// <summary>
        /// Drops scripts, styles, comments and tags, breaks lines at block ends and &lt;br&gt;, decodes
        /// entities, and trims each line. Blank lines are kept once.
        /// </summary>
        public static string HTMLToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";
            string text = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|li|h[1-6]|table)\s*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", "")).Replace('\u00a0', ' ');
            string[] lines = text.Split('\n').Select(l => l.Trim()).ToArray();
            return Regex.Replace(string.Join(Environment.NewLine, lines), "(" + Environment.NewLine + "){3,}", Environment.NewLine + Environment.NewLine).Trim();
        }

        /// <summary>
        /// Keeps the text of an RTF document: \par and \line break lines, \tab is a tab, \'hh and \uN are
        /// characters, and groups that hold no text (font and colour tables, pictures, \* groups) are skipped.
        /// </summary>
        public static string RTFToPlainText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf))
                return "";
            StringBuilder sb = new StringBuilder();
            int depth = 0, skipFrom = int.MaxValue, skipChars = 0;
            foreach (Match m in Regex.Matches(rtf, @"\\([a-z]+)(-?\d+)? ?|\\'([0-9a-f]{2})|\\([^a-z])|([{}])|[\r\n]+|([^\\{}\r\n]+)", RegexOptions.IgnoreCase))
            {
                string word = m.Groups[1].Value, brace = m.Groups[5].Value;
                bool skipping = depth >= skipFrom;
                if (brace == "{") { depth++; continue; }
                if (brace == "}") { if (depth-- == skipFrom) skipFrom = int.MaxValue; continue; }
                if (m.Groups[4].Success && m.Groups[4].Value == "*" || Regex.IsMatch(word, "^(fonttbl|colortbl|stylesheet|info|pict|object|header|footer)$"))
                {
                    skipFrom = Math.Min(skipFrom, depth);
                    continue;
                }
                if (skipping || m.Value[0] == '\r' || m.Value[0] == '\n')
                    continue;
                string add = m.Groups[6].Success ? m.Groups[6].Value
                    : m.Groups[3].Success ? Encoding.GetEncoding(1252).GetString(new[] { Convert.ToByte(m.Groups[3].Value, 16) })
                    : m.Groups[4].Success ? (m.Groups[4].Value == "~" ? " " : "\\{}".Contains(m.Groups[4].Value) ? m.Groups[4].Value : "")
                    : word == "par" || word == "line" ? Environment.NewLine
                    : word == "tab" ? "\t"
                    : word == "u" ? ((char)(short)int.Parse(m.Groups[2].Value)).ToString() : "";
                // After \uN the next character (the plain-text fallback) is left out.
                if (skipChars > 0 && m.Groups[6].Success) { add = add.Substring(Math.Min(skipChars, add.Length)); skipChars = 0; }
                else if (skipChars > 0 && m.Groups[3].Success) { add = ""; skipChars = 0; }
                if (word == "u") skipChars = 1;
                sb.Append(add);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// True when both texts read the same once markup is removed and white space is collapsed
        /// (null and empty count as equal).
        /// </summary>
        public static bool isEqualHTML(string html1, string html2)
        {
            return Collapse(ToPlainText(html1)) == Collapse(ToPlainText(html2));
        }

        private static string Collapse(string text)
        {
            return Regex.Replace(text ?? "", @"\s+", " ").Trim();
        }

        /// <summary>
        /// Converts the date into the given time zone; without a zone the date is returned as it is.
        /// </summary>
        public static DateTime ChangeTimezone(DateTime date, TimeZoneInfo timeZone)
        {
            return timeZone == null ? date : TimeZoneInfo.ConvertTime(date, timeZone);
        }

        /// <summary>
        /// The first letter of each word, in capitals: "Australian Eastern Standard Time" gives "AEST".
        /// </summary>
        public static string ToInitials(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            return string.Concat(text.Split(new[] { ' ', '-', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0])));
        }

        /// <summary>
        /// A Unix time stamp in milliseconds (as Gmail's internalDate) as local time; DateTime.MinValue
        /// when it is not a usable time.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(long milliseconds)
        {
            if (milliseconds <= 0 || milliseconds > 253402300799999)
                return DateTime.MinValue;
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds).ToLocalTime();
        }
    }
}
