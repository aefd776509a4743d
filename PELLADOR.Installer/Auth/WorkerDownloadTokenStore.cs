using System.Text.Json;

namespace PELLADOR.Installer.Auth;

/// <summary>The licence tokens for the Worker download, kept in the install root under DPAPI.</summary>
public static class WorkerDownloadTokenStore
{
    public const string FileName = "softinstaller-download.tokens.bin";

    public static void Save(string installRoot, LicenseTokens tokens)
        => LicenseCredentialStore.WriteProtected(Path.Combine(installRoot, FileName), JsonSerializer.Serialize(tokens));
}
