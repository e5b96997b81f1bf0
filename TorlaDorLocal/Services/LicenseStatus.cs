using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaDor.Local.Services;

/// <summary>License state of the running instance.</summary>
public enum LicenseStatus
{
    /// <summary>A valid license is active — no restrictions.</summary>
    Licensed,
    /// <summary>No license yet but still inside the trial window.</summary>
    Trial,
    /// <summary>Trial expired and no valid license — operations are disabled.</summary>
    Locked
}
