/*
 * Hashes a string and checks a string against an expected hash.
 */
namespace TELTATRO.DocumentApprover.Core.Services;

public interface IHashService
{
    string GetStringHash(string inputString);
    bool CheckStringHashIsValid(string inputString, string expectedHash);
}
