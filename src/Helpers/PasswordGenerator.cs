/*
 * Makes temporary passwords from a cryptographic random source, with at least one upper-case
 * letter, lower-case letter, digit and symbol. Look-alike characters (0/O, 1/l/I) are left out
 * because the password is often read aloud to the user.
 */
using System.Security.Cryptography;

namespace ADHelpdeskExplorer.Helpers;

public static class PasswordGenerator
{
    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lower = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";
    private const string Symbols = "!@#$%&*?-+=";
    private const string All = Upper + Lower + Digits + Symbols;

    public static string GenerateTemporaryPassword(int length)
    {
        var characters = new char[length];
        characters[0] = Pick(Upper);
        characters[1] = Pick(Lower);
        characters[2] = Pick(Digits);
        characters[3] = Pick(Symbols);
        RandomNumberGenerator.GetItems(All.AsSpan(), characters.AsSpan(4));
        // Shuffled so the guaranteed classes are not always in the first four places.
        RandomNumberGenerator.Shuffle(characters.AsSpan());
        return new string(characters);
    }

    private static char Pick(string choices)
    {
        return choices[RandomNumberGenerator.GetInt32(choices.Length)];
    }
}
