using Microsoft.AspNet.Identity;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BriveVex.Models
{
    // This is to allow us to keep using the old password from the SQL side
    public class SQLPasswordHasher : Microsoft.AspNet.Identity.PasswordHasher
    {
        public override string HashPassword(string password)
        {
            return base.HashPassword(password);
        }

        /// <summary>
        /// Stored values of the form "hash|format|salt" are checked the old SQL way, and anything
        /// else goes to the base Identity check. The middle field is never read, because the format
        /// is always taken as hashed (1).
        /// </summary>
        public override PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            // A null or empty stored value never matches, and it returns before Split is called on
            // it.
            if (string.IsNullOrEmpty(hashedPassword))
            {
                return PasswordVerificationResult.Failed;
            }
            var splitValues = hashedPassword.Split('|');

            if (splitValues.Length != 3)
            {
                // For compatibility, if the hashed password doesn't use the expected encrypted format,
                // then just use the identity default encrypted check.
                return base.VerifyHashedPassword(hashedPassword, providedPassword);
            }

            string encryptedPassword = splitValues[0];
            int passwordFormat = 1; //Encrypted in sql
            string passwordSalt = splitValues[2];

            if (string.Equals(EncryptPassword(providedPassword, passwordFormat, passwordSalt), encryptedPassword, StringComparison.CurrentCultureIgnoreCase))
            {
                // The old SQL format still signs the user in, and the password is then stored again in the identity default format.
                return PasswordVerificationResult.SuccessRehashNeeded;
            }
            return PasswordVerificationResult.Failed;

        }

        /// <summary>
        /// Format 0 returns the password unchanged and format 1 hashes it. The salt must be valid
        /// Base64, or FromBase64String throws a FormatException.
        /// </summary>
        private string EncryptPassword(string pass, int passwordFormat, string salt)
        {
            if (passwordFormat == 0) // MembershipPasswordFormat.Clear
                return pass;

            // Encoding.Unicode gives two bytes per character, so "ab" becomes 4 bytes.
            byte[] bIn = Encoding.Unicode.GetBytes(pass);
            byte[] bSalt = Convert.FromBase64String(salt);
            byte[] bhAlgorithm = null;


            if (passwordFormat == 1)
            { // MembershipPasswordFormat.Hashed 
                HashAlgorithm hm = HashAlgorithm.Create("SHA1");


                // If the hashed password contains use of the hash key/salt, then use that as the byte array and append the hashed bIn at the end;
                if (hm is KeyedHashAlgorithm)
                {
                    KeyedHashAlgorithm kha = (KeyedHashAlgorithm)hm;
                    // The salt is fitted to the key length: used as is when equal, truncated when
                    // longer, repeated when shorter. For example, a 64-byte key with a 16-byte
                    // salt gets the salt copied 4 times.
                    if (kha.Key.Length == bSalt.Length)
                    {
                        kha.Key = bSalt;
                    }
                    else if (kha.Key.Length < bSalt.Length)
                    {
                        byte[] bTruncatedSalt = new byte[kha.Key.Length];
                        Buffer.BlockCopy(bSalt, 0, bTruncatedSalt, 0, bTruncatedSalt.Length);
                        kha.Key = bTruncatedSalt;
                    }
                    else
                    {
                        byte[] keyBytes = new byte[kha.Key.Length];
                        int offset = 0;
                        while (offset < keyBytes.Length)
                        {
                            int count = Math.Min(bSalt.Length, keyBytes.Length - offset);
                            Buffer.BlockCopy(bSalt, 0, keyBytes, offset, count);
                            offset += count;
                        }
                        kha.Key = keyBytes;
                    }
                    bhAlgorithm = kha.ComputeHash(bIn);
                }
                else
                {
                    // The unkeyed hash runs over the salt followed by the password bytes. A
                    // 16-byte salt and an 8-byte password give 24 bytes.
                    byte[] bAll = new byte[bSalt.Length + bIn.Length];
                    Buffer.BlockCopy(bSalt, 0, bAll, 0, bSalt.Length);
                    Buffer.BlockCopy(bIn, 0, bAll, bSalt.Length, bIn.Length);
                    bhAlgorithm = hm.ComputeHash(bAll);
                }
            }

            return Convert.ToBase64String(bhAlgorithm);
        }
    }
}
