/*
 * Turns a string into a Base64 text and back: encoding shifts every letter three places within its
 * case range and then Base64-encodes the UTF-8 bytes, and decoding runs the same steps in reverse
 * order with the opposite shift. TokenSettings uses DecodeString to read the stored token.
 */
using System;
using System.Text;
using System.IO.Compression;
using FirebirdSql.Data.FirebirdClient;

namespace EfacturaDownloadJob
{
    internal static class CryptoHelper
    {
        private static string CaesarCipher(string input, int shift)
        {
            var result = new StringBuilder();

            foreach (char c in input)
            {
                if (char.IsLetter(c))
                {
                    // The shift wraps within the letter's case range. For example, 'x' + 3 gives
                    // '{', which is above 'z', so 26 is subtracted and the result is 'a'. Decoding
                    // 'a' with -3 gives '^', which is below 'a', so 26 is added back and the
                    // result is 'x'.
                    char shifted = (char)(c + shift);

                    if ((char.IsLower(c) && shifted < 'a') ||
                        (char.IsUpper(c) && shifted < 'A'))
                    {
                        shifted += (char)26;
                    }
                    else if ((char.IsLower(c) && shifted > 'z') ||
                             (char.IsUpper(c) && shifted > 'Z'))
                    {
                        shifted -= (char)26;
                    }

                    result.Append(shifted);
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        public static string EncodeString(string input)
        {
            string cipher = CaesarCipher(input, 3);
            byte[] bytes = Encoding.UTF8.GetBytes(cipher);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// A malformed Base64 input throws FormatException from Convert.FromBase64String, and
        /// callers catch it.
        /// </summary>
        public static string DecodeString(string encodedInput)
        {
            byte[] bytes = Convert.FromBase64String(encodedInput);
            string cipher = Encoding.UTF8.GetString(bytes);
            return CaesarCipher(cipher, -3);
        }
    }
}
