using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using TorlaDor.Core.Licensing;

namespace TorlaDor.Local.Services;

[SuppressMessage("Design", "CA1024:Use properties where appropriate",
    Justification = "DeviceId computes a value on demand; a method signals the cost.")]
/// <summary>
/// Desktop licensing — 14-day trial plus signed subscription tokens from the activation API.
/// The API holds the private key and signs RS256 tokens; this app embeds only the matching public key
/// and verifies them fully offline (signature + expiry + this device's machine id).
/// Expiry is unix seconds. Device ids are SHA-256 of the machine GUID, lowercase hex.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// Base URL of the activation API. The app activates and refreshes its token here, so a
    /// subscription that is expired/cancelled/refunded on the server takes effect as soon as the
    /// app reaches the server — not when the local token happens to lapse.
    /// </summary>
    public static string ApiBase { get; set; } = "https://activation.example/tools";

    private const int TrialDays = 14;
    private const string PublicKeyXml =
        "<RSAKeyValue><Modulus>puQ28S/peAaPREwLsdnlKEtVvbUBZljXRYRMTXG5lyCsOGmPz27GL2bgQER0mP7Acy9R4tnXzwvJy04EdSdhmpQ8t+qEvQeMFnp24F/nxUZfALXlp9257jZr5yeEs06IPIB19JNskItOUMsoBWtwVaoMFyVRfK5gr6ThvZO1wO46MAnz2X8d0FKMOFDhAa28OlPBO6THu+1+oj9xliQITpSudHZQrwW9qF79BYgso00exKy8Ad+FyH0atmz88//02zpfrvblvnaFzndb25Twc+zPD7EvGvijqRZI7warJTFn4dJKkkLjMfTcxL2tU0bjYEMK7HNFG+oiM1EpCcVv8nJLMZGgldCr7awP94sBmQvjN1re/ZasEELqewsy0jbpRYf7HPfoM5qyOD0WXOnuEjGh3t2idOmO5n8x5M5DVwbvzM8TACHGLWnd+GBQDYsKpDPcpgwTA/d9ZMsptUGEgrilR1YXba5JnFH4hBEKACDgdNS7aGyiz160NRcqkqtV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const string TrialRegistryKey = @"HKEY_CURRENT_USER\Software\TorlaDorLocal";
    private const string TrialRegistryValue = "TrialStart";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string LicenseFile => Path.Combine(PdfEngine.DataRoot, "Configs", "license.dat");

    /// <summary>
    /// Stable per-device identifier: SHA-256 of the Windows machine GUID (or the machine name
    /// when it is missing), lowercase hex.
    /// </summary>
    public static string DeviceId()
    {
        // A missing or non-string MachineGuid yields null here, which drops the id back to the
        // machine name.
        string? guid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            null) as string;

        // The fixed prefix scopes the hash to this app, so the id differs from a bare hash of the
        // same GUID.
        string seed = "TorlaDorLocal:" + (guid ?? Environment.MachineName);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(seed)));
    }

    /// <summary>Current licensing state.</summary>
    public static LicenseState GetState()
    {
        // A stored file always decides the outcome: once one loads, the trial path is never
        // reached, even if the token fails to verify.
        Stored? stored = Load();
        if (stored is not null)
        {
            LicensePayload? payload = LicenseToken.Verify(stored.Token, PublicKeyXml);
            // Binding to DeviceId() means a token copied to another machine fails here and ends in
            // Locked.
            if (payload is not null && payload.DeviceId == DeviceId())
            {
                DateTimeOffset expiresAt = LicenseToken.FromUnix(payload.Exp);
                // Both checks must pass; a server-issued inactive token locks the app even before
                // its expiry.
                if (payload.Active && expiresAt > DateTimeOffset.UtcNow)
                {
                    string note = payload.PendingCancellation ? " Subscription ends soon." : "";
                    return new LicenseState(
                        LicenseStatus.Licensed,
                        payload.Tier,
                        expiresAt,
                        0,
                        $"Licensed — {payload.PlanName}.{note}");
                }
            }

            // Reached for a bad signature, a foreign device, inactive or expired, so one message
            // covers all of them.
            return new LicenseState(LicenseStatus.Locked, 0, null, 0,
                "Your subscription has lapsed or this device was deactivated. Reconnect to renew, or resubscribe on the website.");
        }

        // Only consulted when no license file loads; an unreadable file counts as none.
        int trialDaysLeft = TrialDaysLeft();
        if (trialDaysLeft <= 0)
            return new LicenseState(LicenseStatus.Locked, 0, null, 0,
                "Your free trial has ended. Activate a license key to keep using TorlaDor Local.");

        return new LicenseState(LicenseStatus.Trial, 0, null, trialDaysLeft,
            $"Trial — {trialDaysLeft} day(s) left.");
    }

    /// <summary>True if a readable license file is stored.</summary>
    public static bool HasStoredLicense() => Load() is not null;

    private static int TrialDaysLeft()
    {
        DateTime start = TrialStart();
        double elapsedDays = (DateTime.UtcNow - start).TotalDays;
        // Ceiling counts a partly used day as a full day left: 3.2 days elapsed gives 14 - 3.2 =
        // 10.8, shown as 11. The lower bound of 0 absorbs negative values once past 14 days.
        return Math.Max(0, (int)Math.Ceiling(TrialDays - elapsedDays));
    }

    /// <summary>
    /// Trial start is the EARLIER of the settings and registry copies (now if neither exists),
    /// so editing the JSON alone can never reset it.
    /// </summary>
    private static DateTime TrialStart()
    {
        UserSettings settings = SettingsService.Current;
        DateTime? fromSettings = settings.TrialStartUtc;

        DateTime? fromRegistry = null;
        // AdjustToUniversal keeps the round-trip "o" string written by TrySetRegistry in UTC, so
        // it compares correctly with the settings value.
        if (Registry.GetValue(TrialRegistryKey, TrialRegistryValue, null) is string regValue &&
            DateTime.TryParse(regValue, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsed))
            fromRegistry = parsed;

        // With both copies present the earlier wins. With neither, the trial starts now and both
        // copies get written below.
        DateTime start = fromSettings is not null
            ? (fromRegistry is { } r && r < fromSettings ? r : fromSettings.Value)
            : fromRegistry ?? DateTime.UtcNow;

        // Write the start back so later sources always agree with the earliest-known value.
        if (fromSettings is null)
        {
            // Only a missing copy is written; an existing later copy is left as is and keeps
            // losing the comparison.
            settings.TrialStartUtc = start;
            SettingsService.Save(settings);
        }

        if (fromRegistry is null)
            TrySetRegistry(start);

        return start;
    }

    private static void TrySetRegistry(DateTime start)
    {
        try
        {
            // The "o" format round-trips the exact instant for the TryParse above.
            Registry.SetValue(TrialRegistryKey, TrialRegistryValue, start.ToString("o"), RegistryValueKind.String);
        }
        catch
        {
            /* non-fatal: trial still works off settings */
        }
    }

    // ── Activation / refresh ────────────────────────────────────────────

    private sealed class ActivateBody
    {
        public string? Token { get; set; }
        public string? RefreshToken { get; set; }
        public long ExpiresAt { get; set; }
    }

    private sealed class ErrorBody
    {
        public string? Error { get; set; }
    }

    private sealed class Stored
    {
        public string Token { get; set; } = "";
        public string RefreshToken { get; set; } = "";
    }

    /// <summary>
    /// Exchange a license key (issued by the website) for this device's signed token, and persist it.
    /// Returns (true, null) or (false, friendly error).
    /// </summary>
    public static async Task<(bool ok, string? error)> ActivateAsync(string licenseKey)
    {
        try
        {
            using HttpResponseMessage resp = await Http.PostAsJsonAsync(
                ApiBase + "/api/desktop/activate",
                new { licenseKey, deviceId = DeviceId(), deviceLabel = Environment.MachineName });

            return await StoreFromResponseAsync(resp);
        }
        catch (Exception ex)
        {
            // Only the transport and parse failures that StoreFromResponseAsync lets escape reach
            // here; server rejections come back as its own error tuple.
            return (false, "Could not reach the activation server: " + ex.Message);
        }
    }

    /// <summary>
    /// Best-effort silent refresh — picks up tier changes and revokes a cancelled/deactivated seat.
    /// Every failure is swallowed: without a refresh token nothing happens, and the offline
    /// token's own expiry still governs. Never throws.
    /// </summary>
    public static async Task RefreshAsync()
    {
        Stored? stored = Load();
        // A token stored with an empty refresh token is never refreshed and runs to its own
        // expiry.
        if (stored is null || string.IsNullOrEmpty(stored.RefreshToken))
            return;

        try
        {
            using HttpResponseMessage resp = await Http.PostAsJsonAsync(
                ApiBase + "/api/desktop/refresh",
                new { refreshToken = stored.RefreshToken, deviceId = DeviceId() });

            await StoreFromResponseAsync(resp);
        }
        catch
        {
            /* network flake — keep the current token; it stays valid until its own expiry */
        }
    }

    private static async Task<(bool ok, string? error)> StoreFromResponseAsync(HttpResponseMessage resp)
    {
        // On failure the stored file is left untouched, so a rejected refresh keeps the current
        // token.
        if (!resp.IsSuccessStatusCode)
        {
            string? error = null;
            try
            {
                ErrorBody? body = await resp.Content.ReadFromJsonAsync<ErrorBody>(Json);
                error = body?.Error;
            }
            catch
            {
                /* non-JSON body */
            }

            // The server's own error text is preferred; otherwise the status code is shown, e.g.
            // "Activation failed (403)."
            return (false, error ?? $"Activation failed ({(int)resp.StatusCode}).");
        }

        ActivateBody? body2 = await resp.Content.ReadFromJsonAsync<ActivateBody>(Json);
        if (body2 is null || string.IsNullOrEmpty(body2.Token))
            return (false, "Server returned no token.");

        // This replaces the previous token and refresh token entirely; a missing refresh token is
        // stored as empty.
        Save(new Stored
        {
            Token = body2.Token,
            RefreshToken = body2.RefreshToken ?? "",
        });
        return (true, null);
    }

    // ── Encrypted persistence: token + refresh token ────────────────────

    private static void Save(Stored stored)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile)!);
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(stored);
            // DPAPI CurrentUser scope makes the file readable only by this Windows user, so Load
            // on another account returns null.
            byte[] cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(LicenseFile, cipher);
        }
        catch
        {
            /* non-fatal: user can re-activate */
        }
    }

    private static Stored? Load()
    {
        try
        {
            if (!File.Exists(LicenseFile))
                return null;

            byte[] cipher = File.ReadAllBytes(LicenseFile);
            // A tampered or foreign file throws here and is treated as no license.
            byte[] plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Stored>(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Clear any stored license.</summary>
    public static void ClearStored()
    {
        try
        {
            if (File.Exists(LicenseFile))
                File.Delete(LicenseFile);
        }
        catch
        {
            /* non-fatal */
        }
    }
}
