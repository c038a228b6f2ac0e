/*
 * Converts text to and from Base64 through ASCII bytes, so Decode restores Encode's input only
 * when that text is plain ASCII.
 */
using System;
using System.Text;

namespace IxviVex
{
    public static class Base64
    {
        public static string Encode(string Text)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(Text));
        }

        public static string Decode(string Base64Text)
        {
            // Convert.FromBase64String throws FormatException for input that is not valid Base64.
            return Encoding.ASCII.GetString(Convert.FromBase64String(Base64Text));
        }
    }
}
