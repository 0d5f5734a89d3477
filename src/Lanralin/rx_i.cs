/*
 * Holds only the pattern string; the explicit rx cast turns it into a case-insensitive rx.
 */
namespace Lanralin
{
    /// <summary>
    /// A case-insensitive pattern: (rx)(rx_i)"pattern".
    /// </summary>
    public sealed class rx_i
    {
        internal readonly string Pattern;

        private rx_i(string pattern)
        {
            Pattern = pattern;
        }

        public static explicit operator rx_i(string pattern)
        {
            return new rx_i(pattern);
        }
    }
}
