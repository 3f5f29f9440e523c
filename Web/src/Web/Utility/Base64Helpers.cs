using System;
using System.Text;

namespace Web.Utility
{
    /// <summary>
    /// This is encoding, not encryption: anyone can reverse it.
    /// </summary>
    public static class Base64Helpers
    {
        public static string EncryptToBase64(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Null and empty input both give "", so decoding cannot tell them apart.
                return string.Empty; // Handle null or empty input gracefully
            }

            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(inputBytes);
        }

        public static string DecryptFromBase64(this string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
            {
                return string.Empty; // Handle null or empty input gracefully
            }

            try
            {
                byte[] decryptedBytes = Convert.FromBase64String(base64String);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch (FormatException)
            {
                // Invalid input returns null instead of throwing, so callers can tell it from
                // decoded data.
                return null; // Handle invalid Base64 input
            }
        }

    }
}
