/*
 * Produces salted SHA-256 hashes as URL-safe Base64 text and checks a value by hashing it again
 * and comparing the two strings.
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
        /// <summary>
        /// The salt is appended: "abc" with salt "s" hashes the UTF-8 bytes of "abcs", and the
        /// 32-byte digest becomes 43 characters without padding.
        /// </summary>
        public string GetStringHash(string inputString) => WebEncoders.Base64UrlEncode(GetHash(inputString + _salt));
        private static byte[] GetHash(string inputString) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(inputString));

        /// <summary>
        /// The comparison is ordinal and case-sensitive.
        /// </summary>
        public bool CheckStringHashIsValid(string inputString, string expectedHash) => GetStringHash(inputString) == expectedHash;
    }
}
