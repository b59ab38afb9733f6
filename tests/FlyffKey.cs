using System.Security.Cryptography;

namespace JalveNix.Launcher;

/// <summary>
/// The tests' own Flyff update key, in place of src/FlyffKey.cs: the real update list is signed
/// with a key that only the update server has, so the tests' update server signs with this pair.
/// </summary>
internal static class FlyffKey
{
    public static readonly RSA Pair = RSA.Create(2048);
    public static readonly string Modulus = Convert.ToBase64String(Pair.ExportParameters(false).Modulus!);
    public static readonly string Exponent = Convert.ToBase64String(Pair.ExportParameters(false).Exponent!);
}
