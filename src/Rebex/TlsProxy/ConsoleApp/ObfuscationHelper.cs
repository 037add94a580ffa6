/*
 * Computes a 32-bit FNV-1a hash of a string, one UTF-16 char at a time, and a null string hashes
 * to 0.
 */
namespace Rebex.TlsProxy.ConsoleApp;

internal sealed class ObfuscationHelper
{
    private const uint FNV32_offset_basis = 2166136261;
    private const uint FNV32_prime = 16777619;

    public static uint FnvHash(string? str)
    {
        uint hash = 0;

        if (str != null)
        {
            hash = FNV32_offset_basis;
            for (int i = 0; i < str.Length; i++)
            {
                // XOR comes before the multiply (FNV-1a order), and the product wraps to 32 bits.
                hash = (uint)(str[i] ^ hash) * FNV32_prime;
            }
        }

        return hash;
    }
}
