namespace Dalsanix.Mail.Protocols;

public class POP3
{
    /// <summary>
    /// Plain port; STLS upgrades after connecting.
    /// </summary>
    public const int DEFAULT_PORT = 110;      // POP3 / POP3 With STLS(RFC 2595)
    /// <summary>
    /// Port where TLS starts immediately on connect.
    /// </summary>
    public const int DEFAULT_SSL_PORT = 995;  // POP3 / POP3 With SSL

    public POP3() { }
}
