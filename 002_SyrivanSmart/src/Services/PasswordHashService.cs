/*
 * Produces and checks salted PBKDF2 password hashes kept as one string: a fixed prefix, the
 * iteration count, a dollar sign, then Base64 of 16 salt bytes followed by 20 hash bytes. Hash
 * draws a fresh random salt on every call, so hashing the same password twice gives different
 * strings. Verify parses the count and salt back out, recomputes the hash and compares it with the
 * stored bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Syrivan.Smart.Services
{
    public static class PasswordHashService
    {
        const int SaltSize = 16;
        const int HashSize = 20;
        const string HashPrefix = "$SL$V1$";
        const int DefaultIterations = 10000;

        public static string Hash(string password, int iterations)
        {
            RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider();
            byte[] salt = new byte[SaltSize];
            provider.GetBytes(salt);
            Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(password, salt, iterations);
            byte[] hash = pbkdf.GetBytes(HashSize);
            string hashString = Convert.ToBase64String(salt.Concat(hash).ToArray());
            // With 10000 iterations the result is the prefix, then 10000$, then 48 Base64
            // characters encoding the 36 salt and hash bytes.
            return $"{HashPrefix}{iterations}${hashString}";
        }

        public static string Hash(string password)
        {
            return Hash(password, DefaultIterations);
        }

        public static bool IsHashSupported(string hashString)
        {
            return hashString.StartsWith(HashPrefix);
        }

        public static bool Verify(string password, string hashString)
        {
            // Strings without the prefix are rejected with an exception rather than being reported
            // as a mismatch.
            if (!IsHashSupported(hashString))
            {
                throw new NotSupportedException("Unsupported hash type");
            }
            // Replace strips the prefix, and splitting on '$' leaves the iteration count in field
            // 0 and the Base64 payload in field 1.
            string[] fields = hashString.Replace(HashPrefix, "").Split('$');
            int iterations = int.Parse(fields[0]);
            byte[] saltAndHash = Convert.FromBase64String(fields[1]);
            byte[] salt = saltAndHash.Take(SaltSize).ToArray();
            byte[] hash = saltAndHash.Skip(SaltSize).Take(HashSize).ToArray();
            Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(password, salt, iterations);
            byte[] newHash = pbkdf.GetBytes(HashSize);
            return newHash.SequenceEqual(hash);
        }
    }
}
