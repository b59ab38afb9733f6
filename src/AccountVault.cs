/*
 * Keeps one name and password pair in account.dat under a root folder. The pair is sealed with
 * DPAPI in CurrentUser scope and a fixed entropy string, so only the same Windows user can unseal
 * it. Load returns null when the file is missing, cannot be unsealed, is malformed or holds an
 * empty field. WriteAuthFile reloads the pair, clears older auth files from the run subfolder,
 * writes a fresh plain JSON copy under a random name and deletes it after a delay. Forget removes
 * both the sealed file and any auth files.
 */
namespace JalveNix.Launcher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

/// <summary>
/// The launcher's own JalveNix login, saved DPAPI-sealed so the same
/// Windows user unseals it at the next start.
/// </summary>
public sealed class AccountVault
{
    private readonly string file;
    private readonly string runFolder;

    public AccountVault(string root)
    {
        this.file = Path.Combine(root, "account.dat");
        this.runFolder = Path.Combine(root, "run");
    }

    public bool Exists => File.Exists(this.file);

    public void Save(string name, string password)
    {
        // The directory holding the file is the root folder, and it is created here if missing.
        Directory.CreateDirectory(Path.GetDirectoryName(this.file)!);

        var json = JsonSerializer.SerializeToUtf8Bytes(new { name, password });
        // This entropy string must match the one in Load. With any other string, Unprotect throws
        // CryptographicException and Load returns null.
        var sealedBytes = ProtectedData.Protect(
            json, Encoding.UTF8.GetBytes("JalveNix.Account"),
            DataProtectionScope.CurrentUser);

        File.WriteAllBytes(this.file, sealedBytes);
        // The unsealed JSON bytes are zeroed once the sealed copy is on disk.
        CryptographicOperations.ZeroMemory(json);
    }

    public (string Name, string Password)? Load()
    {
        if (!File.Exists(this.file))
        {
            return null;
        }

        byte[]? json = null;
        try
        {
            json = ProtectedData.Unprotect(
                File.ReadAllBytes(this.file), Encoding.UTF8.GetBytes("JalveNix.Account"),
                DataProtectionScope.CurrentUser);

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var name = root.GetProperty("name").GetString() ?? "";
            var password = root.GetProperty("password").GetString() ?? "";

            // Both fields must be non-empty; for example a stored name "a" with password "" loads
            // as null.
            return name.Length > 0 && password.Length > 0 ? (name, password) : null;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException
            or JsonException or KeyNotFoundException)
        {
            // A sealed file from another Windows user, a corrupt file or a missing property all
            // read as "no saved account".
            return null;
        }
        finally
        {
            if (json != null)
            {
                // The finally block zeroes the plaintext even when parsing throws.
                CryptographicOperations.ZeroMemory(json);
            }
        }
    }

    // The saved account name only.
    public string? Name => Load()?.Name;

    public void Forget()
    {
        try
        {
            // A missing file does not make File.Delete throw, so Forget also works when nothing
            // was saved.
            File.Delete(this.file);
        }
        catch (IOException)
        {
        }

        CleanRunFolder();
    }

    // Writes a credentials file for the game clients to read at start, and
    // schedules its own removal after the given lifetime.
    public string? WriteAuthFile(TimeSpan lifetime)
    {
        var account = this.Load();
        if (account == null)
        {
            return null;
        }

        this.CleanRunFolder();
        Directory.CreateDirectory(this.runFolder);

        // The "N" format gives 32 hex digits with no hyphens, which matches the auth-*.json
        // pattern used by CleanRunFolder.
        var file = Path.Combine(this.runFolder, "auth-" + Guid.NewGuid().ToString("N") + ".json");
        // UTF8Encoding(false) writes no byte-order mark. The create and claim fields are always
        // false and empty.
        File.WriteAllText(
            file, JsonSerializer.Serialize(new { name = account.Value.Name,
                password = account.Value.Password, create = false, claim = "" }),
            new UTF8Encoding(false));

        // The deletion runs on an unawaited background task, so if the process exits before the
        // delay ends, the file stays until the next CleanRunFolder call.
        _ = Task.Run(async () =>
        {
            await Task.Delay(lifetime);
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
            }
        });

        return file;
    }

    public void CleanRunFolder()
    {
        try
        {
            if (Directory.Exists(this.runFolder))
            {
                // Only files matching auth-*.json are removed; other files in the run folder are
                // left alone.
                foreach (var stale in Directory.GetFiles(this.runFolder, "auth-*.json"))
                {
                    File.Delete(stale);
                }
            }
        }
        catch (IOException)
        {
        }
    }
}
