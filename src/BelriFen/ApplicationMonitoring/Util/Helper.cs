using System;

namespace BelriFen.ApplicationMonitoring.Util
{
    internal class Helper
    {
		/// <summary>
		/// A helper to get a preview from a string. Do not call this directly since this is internal for now.
		/// </summary>
		/// <returns>the preview string</returns>
		public static string GetPreview(string message, int maxLength, bool addEllipsis=true)
		{
            string ellipsis = "...";
            if (!addEllipsis)
            {
                ellipsis = "";
            }
			// maxLength must be longer than the ellipsis: more than 3 with it, more than 0
			// without.
			if (maxLength <= ellipsis.Length)
				throw new ArgumentException(string.Format("The minimum length must be greater than '{0}'", ellipsis.Length), "maxLength");
			if (string.IsNullOrEmpty(message))
				return message;
			if (message.Length <= maxLength)
				return message;
			char[] delimiters = new char[] { ' ', '\n' };
			int maxLen = Math.Min(message.Length, maxLength - ellipsis.Length);
			// Cuts at the last space or newline within the limit so words stay whole. For "hello
			// world foo" with a limit of 10, maxLen is 7, the space at 5 is found, and "hello..."
			// is returned.
			int lastDelimiter = message.LastIndexOfAny(delimiters, maxLen);
			// A delimiter at position 0 would leave nothing to keep, so the text is cut hard at
			// maxLen instead.
			if (lastDelimiter > 0)
			{
				return message.Substring(0, lastDelimiter) + ellipsis;
			}
			else
			{
				return message.Substring(0, maxLen) + ellipsis;
			}
		}
	}
}
