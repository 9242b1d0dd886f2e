using System;

/// <summary>
/// Resolver of the part's hidden strings (separators, character maps, check-digit alphabet, tessdata
/// path and language). Its string table is not part of this source, so every lookup fails.
/// </summary>
internal static class p
{
    public static string bz(int id)
    {
        throw new InvalidOperationException("The string table of p.bz is not available: hidden string " + id + " cannot be resolved.");
    }
}
