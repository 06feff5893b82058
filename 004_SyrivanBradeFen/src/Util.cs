/*
 * Formats bytes as uppercase two-digit hex, each followed by a space, so { 0x01, 0xAB } gives "01
 * AB " with a trailing space and an empty array gives "".
 */
using System.Text;

namespace Syrivan.BradeFen
{
    internal static class Util
    {
        public static string ToHexString(byte[] byteArray)
        {
            var builder = new StringBuilder();
            foreach (byte b in byteArray)
            {
                builder.AppendFormat("{0:X02} ", b);
            }

            return builder.ToString();
        }
    }
}
