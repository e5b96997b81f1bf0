namespace TorlaDor.Core.Licensing;

/// <summary>
/// The claims of a verified subscription token, read case-insensitively from its JSON payload
/// (<c>deviceId</c>, <c>exp</c>, <c>active</c>, <c>pendingCancellation</c>, <c>tier</c>, <c>planName</c>).
/// </summary>
public sealed class LicensePayload
{
    /// <summary>The device the token was issued to: lowercase hex SHA-256 of this app's machine seed.</summary>
    public string DeviceId { get; set; } = "";

    /// <summary>Expiry, in unix seconds.</summary>
    public long Exp { get; set; }

    /// <summary>False once the server has revoked the seat (cancelled or deactivated).</summary>
    public bool Active { get; set; }

    /// <summary>True when the subscription is cancelled but still runs until <see cref="Exp"/>.</summary>
    public bool PendingCancellation { get; set; }

    /// <summary>The plan's tier number.</summary>
    public int Tier { get; set; }

    /// <summary>The plan's display name.</summary>
    public string PlanName { get; set; } = "";
}
