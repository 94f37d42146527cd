/*
 * Base address and API key header name shared by the factory and the DI extension.
 */
namespace Brinovel.Athena.Library.Client;

internal static class StaticContent
{
    internal const string BaseUrl = "https://events.example";
    internal const string AuthHeader = "X-Api-Key";
}
