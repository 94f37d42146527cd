/*
 * Validates the config, then sets the base address, API key header and timeout on a
 * caller-supplied HttpClient and wraps it; the returned client disposes that HttpClient. The
 * HttpClient must not have sent a request yet, as HttpClient rejects BaseAddress and Timeout
 * changes afterwards.
 */
using System.Globalization;
using Brinovel.Athena.Library.Client.Contracts;

namespace Brinovel.Athena.Library.Client.Factories;

public static class AthenaEventClientFactory
{
    public static IAthenaEventClient Create(AthenaEventClientConfig config, HttpClient httpClient)
    {
        if (httpClient is null || config is null)
            throw new ArgumentNullException(httpClient is null ? nameof(httpClient) : nameof(config));

        config.Validate();

        httpClient.BaseAddress = new Uri(StaticContent.BaseUrl);
        httpClient.DefaultRequestHeaders.Add(StaticContent.AuthHeader, config.ApiKey);
        var timeoutInSeconds = double.Parse(config.TimeoutInSeconds, CultureInfo.InvariantCulture);
        httpClient.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);

        return new AthenaEventClient(httpClient, config);
    }
}
