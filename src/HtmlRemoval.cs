using System.Text.RegularExpressions;

namespace TalkMail
{
    public class HtmlRemoval
    {
        static Regex htmlRegex = new Regex("<.*?>", RegexOptions.Compiled);

        /// <summary>
        /// Removes HTML tags from the text.
        /// </summary>
        public static string StripTagsRegexCompiled(string source)
        {
            return htmlRegex.Replace(source, string.Empty);
        }
    }
}
