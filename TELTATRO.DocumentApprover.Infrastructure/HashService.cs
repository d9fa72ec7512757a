/*
 * Produces salted SHA-256 hashes as Base64Url strings and checks a string against an expected
 * hash. The salt is appended to the input before hashing, and the check recomputes the hash and
 * compares the bytes in constant time.
 */
using TELTATRO.DocumentApprover.Core.Services;
using Microsoft.AspNetCore.WebUtilities;
using System.Security.Cryptography;
using System.Text;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class HashService : IHashService
    {
        private readonly string _salt;

        public HashService(string salt)
        {
            _salt = salt;
        }

        public string GetStringHash(string inputString)
        {
            // The salt is appended after the input, so "abc" with salt "s" hashes the UTF-8 bytes
            // of "abcs". Base64Url output has no '+', '/' or padding, so it fits in a query
            // string.
            return WebEncoders.Base64UrlEncode(GetHash(inputString + _salt));
        }
        private static byte[] GetHash(string inputString)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(inputString));
        }
        public bool CheckStringHashIsValid(string inputString, string expectedHash)
        {
            // A null expected hash returns false without hashing. FixedTimeEquals also returns
            // false for inputs of different length.
            return expectedHash is not null
                && CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(GetStringHash(inputString)),
                    Encoding.UTF8.GetBytes(expectedHash));
        }
    }
}
