/*
 * Registers the client for dependency injection. The config is filled at once and stored as a
 * singleton, while validation and HttpClient setup run in the typed-client callback each time a
 * client is created. A bad config therefore throws InvalidOperationException when
 * IAthenaEventClient is resolved, not when AddAthenaEventClient is called.
 */
using System;
using System.Globalization;
using Brinovel.Athena.Library.Client.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Brinovel.Athena.Library.Client.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAthenaEventClient(
        this IServiceCollection services,
        Action<AthenaEventClientConfig> configureConfig
    )
    {
        var config = new AthenaEventClientConfig();
        configureConfig(config);

        services.AddSingleton(config);

        services.AddHttpClient<IAthenaEventClient, AthenaEventClient>((provider, client) =>
        {
            var cfg = provider.GetRequiredService<AthenaEventClientConfig>();
            cfg.Validate();

            client.BaseAddress = new Uri(StaticContent.BaseUrl);
            // Validate has just confirmed that this string parses, and the captured config is the
            // same singleton instance as cfg.
            var timeoutInSeconds = double.Parse(config.TimeoutInSeconds, CultureInfo.InvariantCulture);
            client.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);

            if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                client.DefaultRequestHeaders.Add(StaticContent.AuthHeader, cfg.ApiKey);
            }
        });

        return services;
    }
}
