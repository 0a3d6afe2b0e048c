/*
 * Holds two constants: an encoded public key and the base address for update API calls.
 */
namespace Melromex.Shared.Updating;

public static class ProductSigning
{
    public const string PublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEN4fuoqMFayRQTHz28qJxG6/s2XlGx1CBd84gRk/xnQ8+be87OdNjpV74/RSWAwHb0hr6DM5y3Ln2neAZlRolGg==";
 
    public const string ApiBase = "https://auto-update-api.example";
}
