namespace Syrivan.Smart.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// The first maxLength characters, or the whole string if it is shorter.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
