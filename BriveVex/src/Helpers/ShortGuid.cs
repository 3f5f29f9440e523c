/*
 * Converts a Guid to and from its 22-character form. NewGuid wraps a fresh Guid, and the implicit
 * string conversion returns the encoded text.
 */
using System;

namespace BriveVex.Helpers
{
    /// <summary>
    /// A Guid written as 22 URL-safe base64 characters ('-' and '_' for '+' and '/', no padding).
    /// </summary>
    public struct ShortGuid
    {
        readonly string value;

        ShortGuid(Guid guid)
        {
            value = Encode(guid);
        }

        public static ShortGuid NewGuid()
        {
            return new ShortGuid(Guid.NewGuid());
        }

        public static string Encode(string guid)
        {
            return Encode(new Guid(guid));
        }

        static string Encode(Guid guid)
        {
            // The 16 bytes of a Guid give 24 base64 characters that end in "==", so taking the
            // first 22 drops the padding.
            return Convert.ToBase64String(guid.ToByteArray()).Substring(0, 22).Replace('+', '-').Replace('/', '_');
        }

        public static Guid Decode(string value)
        {
            // Puts the two padding characters back and swaps '-' and '_' back before base64
            // decoding.
            return new Guid(Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=="));
        }

        public static implicit operator string(ShortGuid shortGuid)
        {
            return shortGuid.value;
        }
    }
}
