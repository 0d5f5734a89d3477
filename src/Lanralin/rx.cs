/*
 * The comparison operators are the only code that writes the per-thread last match. D0, D1, D2,
 * Pre and Post therefore report the latest comparison made on the calling thread, and give null on
 * a thread that has made none. Because != runs the same match, it updates them too. The explicit
 * casts fix the options once: a plain string gives no options and an rx_i gives IgnoreCase.
 */
using System.Text.RegularExpressions;

namespace Lanralin
{
    /// <summary>
    /// Perl-like regex helper: (rx)"pattern" makes a pattern, text == r matches it and keeps the
    /// match per thread for D0, D1, D2, Pre and Post; r / "replacement" makes a substitution that
    /// text + substitution applies to every match.
    /// </summary>
    public sealed class rx
    {
        /// <summary>
        /// Each thread keeps its own last match, so matches on different threads don't overwrite
        /// each other's groups.
        /// </summary>
        [System.ThreadStatic]
        private static Match m_Last;

        private readonly string m_Pattern;
        private readonly RegexOptions m_Options;

        private rx(string pattern, RegexOptions options)
        {
            m_Pattern = pattern;
            m_Options = options;
        }

        public static explicit operator rx(string pattern)
        {
            return new rx(pattern, RegexOptions.None);
        }

        public static explicit operator rx(rx_i pattern)
        {
            return new rx(pattern.Pattern, RegexOptions.IgnoreCase);
        }

        public static bool operator ==(string text, rx r)
        {
            m_Last = Regex.Match(text, r.m_Pattern, r.m_Options);
            return m_Last.Success;
        }

        public static bool operator !=(string text, rx r)
        {
            return !(text == r);
        }

        public static Substitution operator /(rx r, string replacement)
        {
            return new Substitution(r, replacement);
        }

        public static string D0 { get { return Group(0); } }
        public static string D1 { get { return Group(1); } }
        public static string D2 { get { return Group(2); } }
        /// <summary>
        /// Result expands $` and $' to the text before and after the whole match.
        /// </summary>
        public static string Pre { get { return m_Last == null ? null : m_Last.Result("$`"); } }
        public static string Post { get { return m_Last == null ? null : m_Last.Result("$'"); } }

        private static string Group(int i)
        {
            // A group that took no part in the match gives an empty string, not null; null comes
            // only before any match on this thread.
            return m_Last == null ? null : m_Last.Groups[i].Value;
        }

        public sealed class Substitution
        {
            private readonly rx m_Rx;
            private readonly string m_Replacement;

            internal Substitution(rx r, string replacement)
            {
                m_Rx = r;
                m_Replacement = replacement;
            }

            public static string operator +(string text, Substitution s)
            {
                // Replace runs over every match, and group references such as $1 in the
                // replacement are expanded.
                return Regex.Replace(text, s.m_Rx.m_Pattern, s.m_Replacement, s.m_Rx.m_Options);
            }
        }
    }
}
