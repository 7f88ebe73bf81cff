namespace Lanrera.Windows.Utilities
{
    public static partial class ColorHex
    {
        /// <summary>The letters and digits of <paramref name="s"/>, in order ("#1a-2B" → "1a2B").</summary>
        private static string KeepAlphanumeric(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var c in s)
                if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }
    }
}
