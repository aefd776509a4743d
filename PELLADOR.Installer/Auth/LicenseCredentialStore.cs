using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PELLADOR.Installer.Auth;

/// <summary>
/// The licence account saved in the install root, protected by DPAPI for the local machine, so
/// that the /update run reads what the wizard saved.
/// </summary>
public static class LicenseCredentialStore
{
    public const string FileName = "license-credentials.dpapi";

    public static (string Username, string Password)? TryLoad(string installRoot)
    {
        try
        {
            var path = Path.Combine(installRoot, FileName);
            if (!File.Exists(path))
                return null;

            var saved = JsonSerializer.Deserialize<SavedCredentials>(ReadProtected(path));
            return saved is null ? null : (saved.Username, saved.Password);
        }
        catch
        {
            // нечитаемый файл — как будто учётка не сохранена
            return null;
        }
    }

    public static void Save(string installRoot, string username, string password)
        => WriteProtected(Path.Combine(installRoot, FileName), JsonSerializer.Serialize(new SavedCredentials(username, password)));

    internal static string ReadProtected(string path)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine));

    internal static void WriteProtected(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine));
    }

    private sealed record SavedCredentials(string Username, string Password);
}
