/*
 * Splits an email body into lines on '\n' and '\r' and walks the non-blank ones, returning a
 * string-keyed dictionary; FieldSeparator defaults to a colon.
 */
using Act.Framework;
using Act.Shared.Collections;
using System;
using System.Collections.Generic;

namespace IxviVex.EmailImport
{
    class ProcessText
    {
        public static Dictionary<string, string> ProcessFieldValuePairs(string EmailBody, char FieldSeparator = ':')
        {
            //split into lines.

            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();

            //----------------------------------
            if (!String.IsNullOrWhiteSpace(EmailBody))
            {
                string[] lines = EmailBody.Split(new char[] { '\n', '\r' });
                if (lines != null && lines.Length > 0)
                {
                    foreach (string line in lines)
                    {
                        // Splitting on '\n' and '\r' separately leaves an empty string inside
                        // every "\r\n", and this check drops those along with whitespace-only
                        // lines.
                        if (String.IsNullOrWhiteSpace(line))
                            continue;

                        
                    }
                }
            }

            //----------------------------------
            return keyValuePairs;
        }
    }
}
