using System.IO;
using System.Security.Cryptography;

namespace Solvitec.Launcher;

/// <summary>
/// Outils communs aux mises à jour : empreinte d'un fichier téléchargé et
/// chemin sûr d'une entrée d'archive.
/// </summary>
public static class UpdateHub
{
    /// <summary>
    /// The SHA-256 of the file as lower-case hex; callers compare it ignoring case.
    /// </summary>
    public static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// The full path of an archive entry under root. An entry ending in '/' is a folder, which
    /// the caller creates; one that would land outside root is refused.
    /// </summary>
    public static string Contained(string root, string relative)
    {
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (relative.Length == 0 || relative.Contains(':') || Path.IsPathRooted(relative))
            throw new InvalidDataException("Chemin invalide dans l'archive : " + relative);
        var target = Path.GetFullPath(Path.Combine(full, relative));
        // The separator after root keeps "../root2/x" from passing as a child of root.
        if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Chemin invalide dans l'archive : " + relative);
        return target;
    }
}
