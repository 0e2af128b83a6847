/*
 * Keeps a PIN as a salted PBKDF2-SHA256 hash in a small JSON file in the library folder. Set
 * hashes and writes it, Verify rehashes an entered PIN against it, and Remove deletes it.
 * IsConfigured reports whether the file exists. Once a PIN exists, changing or removing it needs
 * the current PIN. Verify and Remove read the file, so they throw if no PIN is configured.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MediaManager.Core;

/// <summary>
/// Optional local PIN for the managed library. It deters casual opening
/// in the interface; it is not a substitute for encrypting a sensitive volume.
/// </summary>
public sealed class LibraryPin(string libraryFolder)
{
    /// <summary>
    /// The count is not stored in the file, so changing it stops every existing PIN from matching.
    /// </summary>
    private const int Iterations = 600_000;

    private sealed record Credential(int Version, string Salt, string Hash);
    private string FilePath => Path.Combine(libraryFolder, "library-pin.json");

    public bool IsConfigured
    {
        get
        {
            try
            {
                // Only a missing file or folder means unconfigured. Other errors, such as denied
                // access, propagate.
                File.GetAttributes(FilePath);
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
    }

    /// <summary>
    /// "0420" passes; "123" is too short, and "12a4" fails because only ASCII digits count.
    /// </summary>
    public static bool IsValidPin(string pin) =>
        pin.Length is >= 4 and <= 12 && pin.All(c => c is >= '0' and <= '9');

    public bool Verify(string pin)
    {
        if (!IsValidPin(pin)) return false;
        // Malformed JSON throws a JSON exception here, while a literal null becomes
        // InvalidDataException.
        Credential stored = JsonSerializer.Deserialize<Credential>(File.ReadAllText(FilePath))
            ?? throw new InvalidDataException("The library PIN settings could not be read.");
        try
        {
            byte[] salt = Convert.FromBase64String(stored.Salt);
            byte[] expected = Convert.FromBase64String(stored.Hash);
            // Set always writes version 1 with a 32-byte salt and hash, so anything else means the
            // file was altered.
            if (stored.Version != 1 || salt.Length != 32 || expected.Length != 32)
                throw new InvalidDataException("The library PIN settings are damaged.");
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentNullException)
        {
            throw new InvalidDataException("The library PIN settings are damaged.", ex);
        }
    }

    public void Set(string pin, string? currentPin = null)
    {
        if (!IsValidPin(pin)) throw new ArgumentException("Use 4 to 12 digits for the PIN.");
        // The first Set needs no current PIN; later ones must verify it.
        if (IsConfigured && (currentPin is null || !Verify(currentPin)))
            throw new UnauthorizedAccessException("The current PIN is incorrect.");

        byte[] salt = RandomNumberGenerator.GetBytes(32);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, 32);
        Credential credential = new(1, Convert.ToBase64String(salt), Convert.ToBase64String(hash));
        Directory.CreateDirectory(libraryFolder);
        // The new file is written beside the target and then moved over it, so a failed write
        // leaves the old PIN file intact.
        string temporaryFile = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryFile, JsonSerializer.Serialize(credential));
            File.Move(temporaryFile, FilePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up after a
            // failure.
            if (File.Exists(temporaryFile)) File.Delete(temporaryFile);
        }
    }

    public void Remove(string currentPin)
    {
        if (!Verify(currentPin)) throw new UnauthorizedAccessException("The current PIN is incorrect.");
        File.Delete(FilePath);
    }
}
