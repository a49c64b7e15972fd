/*
 * Holds a PEM public key as a compile-time constant string with CRLF line breaks.
 */
namespace RalvaNo.App.Services;

public static class LicensePublicKey
{
    public const string Pem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEC+CjJHeSw+DFGiXiOkPUdRbSUVzB\r\n" +
        "t+ZBEylS+VYnpZYXcBo4zdLWPb3iIprUXxXtBsiARoO96A18tIiYOYrbvw==\r\n" +
        "-----END PUBLIC KEY-----";
}
