namespace Dalsanix.Mail.Protocols;

/// <summary>
/// Provides constants and definitions for the Internet Message Access Protocol (IMAP).
/// </summary>
public class IMAP
{
    /// <summary>
    /// Plain port; TLS, if any, is negotiated after connecting.
    /// </summary>
    public const int DEFAULT_PORT = 143;      // IMAP4 / IMAP4 With STARTTLS
    /// <summary>
    /// Port where TLS starts immediately on connect.
    /// </summary>
    public const int DEFAULT_SSL_PORT = 993;  // IMAP4 / IMAP4 With SSL

    public IMAP() { }
}
