/*
 * Holds the fields of a feedback message for the server; every string starts non-null, Category
 * starts as "outro", and only Contact may stay null.
 */
namespace RalvaNo.Core.Licensing;

/// <summary>Feedback enviado ao servidor.</summary>
public sealed class FeedbackRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string Category { get; set; } = "outro";
    public string Message { get; set; } = string.Empty;

    /// <summary>Contato opcional informado pelo usuário.</summary>
    public string? Contact { get; set; }
}
