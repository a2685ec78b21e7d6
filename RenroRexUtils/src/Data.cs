using System.Text.RegularExpressions;

namespace RenroRex.Utils
{
    public class Data
    {
        /// <summary>
        /// Replaces every occurrence of oldValue in text, ignoring case. newValue is taken literally.
        /// </summary>
        public static string ReplaceCI(string text, string oldValue, string newValue)
        {
            return Regex.Replace(text, Regex.Escape(oldValue), newValue.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }
}
