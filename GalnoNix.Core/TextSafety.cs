/*
 * Filters text down to letters, digits, combining marks, common punctuation and spaces, capping
 * its UTF-16 length.
 */
using System.Globalization;
using System.Text;

namespace GalnoNix.Core;

public static class TextSafety
{
    public static string Clean(string text, int max = 200)
    {
        var sb = new StringBuilder();
        foreach (var r in text.EnumerateRunes())
        {
            var c = Rune.GetUnicodeCategory(r);
            bool ok = c == UnicodeCategory.SpaceSeparator
                || Rune.IsLetterOrDigit(r)
                || c is UnicodeCategory.NonSpacingMark
                    or UnicodeCategory.SpacingCombiningMark
                    or UnicodeCategory.ConnectorPunctuation
                    or UnicodeCategory.DashPunctuation
                    or UnicodeCategory.OpenPunctuation
                    or UnicodeCategory.ClosePunctuation
                    or UnicodeCategory.InitialQuotePunctuation
                    or UnicodeCategory.FinalQuotePunctuation
                    or UnicodeCategory.OtherPunctuation;
            if (ok)
            {
                // Every space separator, such as a no-break space, becomes an ASCII space;
                // symbols, controls and format characters are dropped.
                var normalised = c == UnicodeCategory.SpaceSeparator ? " " : r.ToString();
                // Stops at the first kept rune that would exceed max, and the final Trim can
                // shorten the result further.
                if (sb.Length + normalised.Length > max) break;
                sb.Append(normalised);
            }
        }
        return sb.ToString().Trim();
    }
}
