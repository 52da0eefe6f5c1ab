/*
 * Formats text for display: wraps words into lines no wider than a given width, and joins address
 * lists with commas. Wrap(text) calls the list overload at width 80, then joins the lines with
 * line breaks.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace TalkMail
{
    class TextHelper
    {
        public static string Wrap(string text)
        {
            List<string> lines = Wrap(text, 80);
            StringBuilder sb = new StringBuilder();
            foreach (string line in lines)
            {
                sb.AppendLine(line);
            }
            string returnString = sb.ToString();
            // Cuts everything after the last period, including the final line break, so "Bad host.
            // try" gives "Bad host."; with no period the result is empty.
            returnString = returnString.Substring(0, returnString.LastIndexOf('.') + 1);
            return returnString;
        }

        public static List<string> Wrap(string text, int maxLength)
        {
            // Empty text yields no lines; null text throws here.
            if (text.Length == 0)
            {
                return new List<string>();
            }

            var places = text.Split(' ');
            var strings = new List<string>();
            var availableWidth = maxLength;

            var current = "";
            foreach (var item in places)
            {
                // Closes the line when a space plus the word would pass the width: at width 10,
                // "hello" plus "world!" needs 12. A longer word still goes whole on its own line.
                if (current.Length > 0 && (current.Length > availableWidth || current.Length + 1 + item.Length > availableWidth))
                {
                    strings.Add(current);
                    current = "";
                }

                if (current.Length > 0)
                {
                    current = current + " " + item;
                }
                else
                {
                    current += item;
                }
            }

            if (current.Length > 0)
            {
                strings.Add(current);
            }

            return strings;
        }

        /// <summary>
        /// Replace String Delimiters
        /// </summary>
        /// <param name="str">System.String.</param>
        /// <returns>System.String.</returns>
        public static string ReplaceDelimiters(string str)
        {
            string returnValue = String.Empty;

            string[] array = EmailHelper.GetEmailAddressArray(str);
            for (int i = 0; i < array.Length; i++)
            {
                // Parts are joined with ", "; an empty array gives an empty string.
                returnValue += array[i];

                if (i != array.Length - 1)
                {
                    returnValue += ", ";
                }
            }

            return returnValue;
        }
    }
}
