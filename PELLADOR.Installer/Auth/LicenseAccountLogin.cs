/*
 * Posts a password-grant form to the realm's OpenID Connect token endpoint and turns the JSON
 * answer into LicenseTokens; the constructor fixes authority, realm and client id once, and each
 * LoginAsync call uses its own HttpClient.
 */
using System.Text.Json;

namespace PELLADOR.Installer.Auth;

/// <summary>Tokens of the licence account: the access token opens the Worker download.</summary>
public sealed record LicenseTokens(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Signs in with the site's licence account through the Keycloak password grant.
/// </summary>
public sealed class LicenseAccountLogin
{
    private readonly string _authority;
    private readonly string _realm;
    private readonly string _clientId;

    /// <summary>Null takes the defaults; the authority then comes from PELLADOR_LICENSE_AUTHORITY when set.</summary>
    public LicenseAccountLogin(string? authority, string? realm, string? clientId)
    {
        _authority = (authority
                      ?? Environment.GetEnvironmentVariable("PELLADOR_LICENSE_AUTHORITY")
                      ?? "https://auth.vendor.example").TrimEnd('/');
        _realm = realm ?? "collisions";
        _clientId = clientId ?? "collisions-license";
    }

    public async Task<LicenseTokens> LoginAsync(string username, string password, CancellationToken cancellationToken)
    {
        using var http = new HttpClient();
        using var response = await http.PostAsync(
            $"{_authority}/realms/{_realm}/protocol/openid-connect/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = _clientId,
                ["username"] = username,
                ["password"] = password
            }),
            cancellationToken);

        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty or blank body is parsed as "{}", so Read gives null and the refusal below is
        // thrown instead of a JSON error.
        using var json = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        string? Read(string name) =>
            json.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        var accessToken = Read("access_token");
        // A success status without a string access_token is refused too; the message takes
        // error_description, then error, then the reason phrase.
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(accessToken))
            throw new InvalidOperationException(
                $"Лицензионный вход отклонён ({(int)response.StatusCode}): {Read("error_description") ?? Read("error") ?? response.ReasonPhrase}");

        // Without expires_in, the expiry is the moment of the call; a non-integer value makes
        // GetInt32 throw.
        var expiresIn = json.RootElement.TryGetProperty("expires_in", out var seconds) ? seconds.GetInt32() : 0;
        return new LicenseTokens(accessToken, Read("refresh_token"), DateTimeOffset.UtcNow.AddSeconds(expiresIn));
    }
}
