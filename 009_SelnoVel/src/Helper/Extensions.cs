/*
 * Converts byte arrays to unseparated hex text, {0x0A, 0xFF} to "0AFF", and back, returning an
 * empty result instead of throwing.
 */
using System;

namespace SelnoVel.Helper
{
    public static class Extensions
    {
        public static string ByteArrayToString(this byte[] ba)
        {
            try 
            { 
                return BitConverter.ToString(ba).Replace("-", "");
            }
            catch(Exception)
            {
                return string.Empty;
            }
        }

        public static byte[] StringToByteArray(this string hex)
        {
            try
            {
                int NumberChars = hex.Length;
                byte[] bytes = new byte[NumberChars / 2];
                // Odd length ("ABC" fails at Substring(2, 2)), non-hex digits and a null string
                // all land in the catch and give an empty array.
                for (int i = 0; i < NumberChars; i += 2)
                    bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                return bytes;
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }
    }
}
