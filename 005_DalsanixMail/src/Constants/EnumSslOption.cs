/*
 * TLS modes for a mail server connection; None is the default value.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumSslOption
{
    None,
    Auto,
    SslOnConnect,
    StartTls,
    StartTlsWhenAvailable,
}
