namespace RalvaNo.Core.Licensing;

/// <summary>Whitelisted error <c>code</c> values returned by the licensing backend.</summary>
public static class LicenseErrorCodes {
    /// <summary>
    /// Only these codes are expected from the backend.
    /// </summary>
    public const string NotFound = "not_found";
    public const string Revoked = "revoked";
    public const string Expired = "expired";
    public const string MaxActivations = "max_activations";
    public const string InvalidRequest = "invalid_request";
    public const string NotActivated = "not_activated";
}

/// <summary>Derived state of a local license envelope.</summary>
public enum LicenseState {
    NotActivated,
    Valid,
    OfflineGrace,
    Expired,
    LicenseExpired,
    Invalid,
    /// <summary>Named by the App's sync checklist; the evaluator never gives it.</summary>
    Trial
}
