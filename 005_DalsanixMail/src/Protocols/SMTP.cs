namespace Dalsanix.Mail.Protocols;

/// <summary>
/// Defines constants and utilities related to the SMTP protocol.
/// </summary>
public class SMTP
{
    /// <summary>
    /// Plain relay port; STARTTLS upgrades after connecting.
    /// </summary>
    public const int DEFAULT_PORT = 25;               // SMTP / SMTP with STARTTLS
    /// <summary>
    /// Submission port, upgraded with STARTTLS after connecting.
    /// </summary>
    public const int DEFAULT_SUBMISSION_PORT = 587;   // SMTP Submission With STARTTLS

    public SMTP() { }
}
