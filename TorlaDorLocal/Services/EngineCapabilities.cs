using System;

namespace TorlaDor.Local.Services;

/// <summary>
/// Whether the Forms Module is available. It is enabled through the
/// TORLADOR_FORMS_MODULE environment variable ("1", "yes" or "true").
/// </summary>
public static class EngineCapabilities
{
    /// <summary>Value used when the environment variable is not set.</summary>
    private const bool FormsModuleLicensedDefault = false;

    private static bool ResolveForms()
    {
        // Read once, so changes to the variable after startup have no effect.
        var v = Environment.GetEnvironmentVariable("TORLADOR_FORMS_MODULE");
        if (!string.IsNullOrWhiteSpace(v))
        {
            var normalized = v.Trim();
            // "1" and "yes" must match exactly; only "true" ignores case. Any other non-blank
            // value disables the module.
            return normalized == "1" || normalized == "yes" ||
                string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase);
        }

        // Reached only when the variable is unset or blank.
        return FormsModuleLicensedDefault;
    }

    /// <summary>Whether the Forms Module is unlocked. Resolved once at startup.</summary>
    public static bool FormsModuleLicensed { get; } = ResolveForms();
}
