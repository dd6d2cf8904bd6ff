using System;
using System.Globalization;
using System.Text;

namespace TheRegulars.Phone
{
    /// <summary>Display formatting, always in the invariant culture.</summary>
    internal static class Fmt
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Whole dollars with thousands separators and a currency prefix:
        /// "$12,450", "-$300". Rounds to the nearest dollar first.</summary>
        internal static string Money(float value)
        {
            // NaN and infinities show as "$0".
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return "$0";
            }
            // Away from zero: 2.5 gives 3 and -2.5 gives -3, where default banker's rounding would
            // give 2.
            double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
            // The magnitude is formatted alone so the sign goes before "$". -0.4 rounds to
            // negative zero, which is not below 0, so it shows "$0".
            string magnitude = Math.Abs(rounded).ToString("N0", Inv);
            return (rounded < 0 ? "-$" : "$") + magnitude;
        }

        /// <summary>A multiplier with at most two decimals, none for a whole number
        /// ("1.25×", "3×").</summary>
        internal static string Times(float value)
        {
            // Rounds to two decimals, so 2.999 shows "3×".
            return value.ToString("0.##", Inv) + "×";
        }

        /// <summary>A <see cref="Times"/> reading with a caller-chosen format
        /// (e.g. "F2" for a fixed two decimals).</summary>
        internal static string Times(float value, string format)
        {
            return value.ToString(format, Inv) + "×";
        }

        /// <summary>"3 customers" / "1 customer": pluralises naively (s / es / ies); a rare
        /// exception can pass an explicit plural.</summary>
        internal static string Count(int n, string singular, string plural = null)
        {
            // Only exactly 1 is singular: "0 customers", "-1 customers".
            return n.ToString("N0", Inv) + " " + (n == 1 ? singular : (plural ?? Pluralize(singular)));
        }

        /// <summary>Two letters for an avatar from a full name: first letter of the first and
        /// the last word; a single word contributes up to its first two characters; empty input
        /// is "?". Non-letter characters are skipped.</summary>
        internal static string Initials(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "?";
            }
            // Spaces, hyphens, underscores and dots split words. "Mary-Jane Doe" gives "MD".
            string[] words = name.Trim().Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 2)
            {
                // A word with no letter or digit adds nothing, so the result can be a single
                // letter.
                return (FirstLetter(words[0]) + FirstLetter(words[words.Length - 1])).ToUpperInvariant();
            }
            // Input made only of separators, such as "--", ends here and yields "?".
            string word = words.Length == 1 ? words[0] : name.Trim();
            var sb = new StringBuilder(2);
            for (int i = 0; i < word.Length; i++)
            {
                char c = word[i];
                // Digits count as well: "R2" gives "R2".
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                    if (sb.Length == 2)
                    {
                        break;
                    }
                }
            }
            return sb.Length == 0 ? "?" : sb.ToString().ToUpperInvariant();
        }

        /// <summary>Split camelCase and snake_case into spaced, capitalised, lowercase-tail words:
        /// "skill_hunger" becomes "Skill hunger", "addictionMultiplier" becomes "Addiction multiplier".</summary>
        internal static string Humanize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(raw.Length + 8);
            char previous = ' ';
            foreach (char c in raw.Trim())
            {
                // Underscores and hyphens become spaces, and runs collapse: "a__b" gives "A b".
                char ch = c == '_' || c == '-' ? ' ' : c;
                if (ch == ' ')
                {
                    if (previous != ' ')
                    {
                        sb.Append(' ');
                    }
                    previous = ' ';
                    continue;
                }
                // A capital after a lowercase letter starts a word. Capital runs stay joined, so
                // "HTTPServer" gives "Httpserver".
                if (char.IsUpper(ch) && previous != ' ' && !char.IsUpper(previous))
                {
                    sb.Append(' ');
                }
                sb.Append(ch);
                previous = ch;
            }
            string result = sb.ToString().Trim();
            if (result.Length == 0)
            {
                return string.Empty;
            }
            // Everything after the first character is lowercased.
            return char.ToUpperInvariant(result[0]) + result.Substring(1).ToLowerInvariant();
        }

        private static string FirstLetter(string word)
        {
            foreach (char c in word)
            {
                if (char.IsLetterOrDigit(c))
                {
                    return c.ToString();
                }
            }
            return string.Empty;
        }

        private static string Pluralize(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return word;
            }
            string lower = word.ToLowerInvariant();
            if (lower == "staff" || lower == "crew")
            {
                return word; // collective in the game's vocabulary
            }
            // Consonant plus y gives "ies" ("party" to "parties"), but "day" gives "days". The
            // length check guards the look-back.
            if (lower.EndsWith("y") && word.Length > 1 && "aeiou".IndexOf(lower[lower.Length - 2]) < 0)
            {
                return word.Substring(0, word.Length - 1) + "ies";
            }
            // "box" gives "boxes" and "bus" gives "buses". The original casing of the stem is
            // kept.
            if (lower.EndsWith("s") || lower.EndsWith("sh") || lower.EndsWith("ch") || lower.EndsWith("x"))
            {
                return word + "es";
            }
            return word + "s";
        }
    }
}
